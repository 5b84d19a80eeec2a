/*
 * Holds one typed value inside a data section and tracks whether it was changed locally. Set
 * stores the type and value and, unless told otherwise, marks the value, its section and that
 * section's dataset as modified, so the dataset's next sync sends the section.
 */
using UnityEngine;
using Brameren;

namespace Brameren
{
    public class DataValue
    {
        public bool modified;
        public bool insync;
        public DataSection section;

        // Constructor
        public DataValue(DataSection section)
        {
            this.section = section;
            type = DataType.Int;
            value = null;
            modified = false;
            insync = false;
        }

        public DataType type { get; private set; }
        public object value  { get; private set; }

        /// <summary>
        /// Unboxing must match the stored type exactly. i and l need a boxed long, and f and d need
        /// a boxed double. For example, i of a boxed 5L gives 5, but a boxed int would throw
        /// InvalidCastException.
        /// </summary>
        public int i
        {
            get { return (int)(long) value; }
        }
        public long l
        {
            get { return (long) value; }
        }
        public float f
        {
            get { return (float)(double) value; }
        }
        public double d
        {
            get { return (double)value; }
        }
        public string s
        {
            get { return (string)value; }
        }

        public DataValue Clone()
        {
            // MemberwiseClone makes a shallow copy, so the clone shares the same section reference
            // and the same value object.
            return (DataValue)this.MemberwiseClone();
        }

        public void Set(DataType type, object value, bool modify = true)
        {
            this.type  = type;
            this.value = value;
            
            // Server replies pass false, so values received from the server do not set the dirty
            // flags and are not sent back.
            if (modify)
            {
                this.modified = true;
                this.section.modified = true;
                this.section.dataset.modified = true;
            }
        }
    }
}
