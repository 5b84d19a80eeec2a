/*
 * Marks a field with one text tag, set at construction and read through Tag; only fields take it,
 * at most once.
 */
using System;

namespace DALBEVEL {

    [AttributeUsage(
        AttributeTargets.Field,
        AllowMultiple = false)]
    public class FlowAttribute : Attribute {

        public string Tag {
            get;
            private set;
        }

        public FlowAttribute(string tag) {
            Tag = tag;
        }
    }
}
