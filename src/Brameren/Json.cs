using System.Globalization;
using System.Text;

namespace Brameren
{
    /// <summary>
    /// Builds JSON text in one pass: each call appends to the text and returns the builder, so
    /// calls chain (BeginObject().Name("a").Value(1).EndObject()). Commas go in by themselves.
    /// Value(string) writes the text between quotes as it is; EscapedValue escapes quotes,
    /// backslashes and control characters. Parse.Tree reads the result back.
    /// </summary>
    public class Json
    {
        readonly StringBuilder sb = new StringBuilder(256);
        bool needComma;

        public Json Clear()
        {
            sb.Length = 0;
            needComma = false;
            return this;
        }

        public override string ToString()
        {
            return sb.ToString();
        }

        public Json BeginObject()
        {
            Separate();
            sb.Append('{');
            return this;
        }

        public Json EndObject()
        {
            sb.Append('}');
            needComma = true;
            return this;
        }

        public Json BeginArray()
        {
            Separate();
            sb.Append('[');
            return this;
        }

        public Json EndArray()
        {
            sb.Append(']');
            needComma = true;
            return this;
        }

        public Json Name(string name)
        {
            Separate();
            sb.Append('"').Append(name).Append("\":");
            return this;
        }

        public Json Value(string v)
        {
            if (v == null)
                return Verbatim("null");
            Separate();
            sb.Append('"').Append(v).Append('"');
            needComma = true;
            return this;
        }

        public Json EscapedValue(string v)
        {
            if (v == null)
                return Verbatim("null");
            Separate();
            sb.Append('"');
            for (int i = 0; i < v.Length; ++i)
            {
                char c = v[i];
                switch (c)
                {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ')
                        sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else
                        sb.Append(c);
                    break;
                }
            }
            sb.Append('"');
            needComma = true;
            return this;
        }

        public Json Value(long v)
        {
            return Verbatim(v.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A whole number keeps a ".0", so it reads back as a Float.
        /// </summary>
        public Json Value(double v)
        {
            string s = v.ToString("R", CultureInfo.InvariantCulture);
            if (s.IndexOfAny(new char[] { '.', 'E', 'N', 'I' }) < 0)
                s += ".0";
            return Verbatim(s);
        }

        public Json Value(bool v)
        {
            return Verbatim(v ? "true" : "false");
        }

        /// <summary>
        /// Appends text that is already JSON (a number, an object, ...) as the next value.
        /// </summary>
        public Json Verbatim(string json)
        {
            Separate();
            sb.Append(json);
            needComma = true;
            return this;
        }

        void Separate()
        {
            if (needComma)
            {
                sb.Append(',');
                needComma = false;
            }
        }
    }
}
