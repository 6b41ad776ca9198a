using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace user
{
    /// <summary>
    /// Reads JSON text into plain objects: an object gives Dictionary&lt;string, object&gt;, an
    /// array List&lt;object&gt;, a whole number long, another number double, true/false bool,
    /// null null. With strict set, text after the value is an error; otherwise it is ignored.
    /// </summary>
    public class JsonParser
    {
        string m_Text;
        bool m_Strict;
        int m_Pos;

        public JsonParser(string text, bool strict)
        {
            m_Text = text;
            m_Strict = strict;
        }

        /// <summary>
        /// Null for empty text; malformed text throws FormatException.
        /// </summary>
        public object Decode()
        {
            m_Pos = 0;
            SkipSpace();
            if (m_Text == null || m_Pos >= m_Text.Length)
                return null;
            object value = ReadValue();
            SkipSpace();
            if (m_Strict && m_Pos < m_Text.Length)
                throw Error("text after the value");
            return value;
        }

        object ReadValue()
        {
            SkipSpace();
            if (m_Pos >= m_Text.Length)
                throw Error("unexpected end");
            char c = m_Text[m_Pos];
            if (c == '{') return ReadObject();
            if (c == '[') return ReadArray();
            if (c == '"') return ReadString();
            if (c == '-' || char.IsDigit(c)) return ReadNumber();
            if (Word("true")) return true;
            if (Word("false")) return false;
            if (Word("null")) return null;
            throw Error("unexpected '" + c + "'");
        }

        Dictionary<string, object> ReadObject()
        {
            Dictionary<string, object> obj = new Dictionary<string, object>();
            m_Pos++;
            SkipSpace();
            if (Next('}'))
                return obj;
            do
            {
                SkipSpace();
                if (m_Pos >= m_Text.Length || m_Text[m_Pos] != '"')
                    throw Error("name expected");
                string name = ReadString();
                SkipSpace();
                if (!Next(':'))
                    throw Error("':' expected");
                obj[name] = ReadValue();
                SkipSpace();
            } while (Next(','));
            if (!Next('}'))
                throw Error("'}' expected");
            return obj;
        }

        List<object> ReadArray()
        {
            List<object> list = new List<object>();
            m_Pos++;
            SkipSpace();
            if (Next(']'))
                return list;
            do
            {
                list.Add(ReadValue());
                SkipSpace();
            } while (Next(','));
            if (!Next(']'))
                throw Error("']' expected");
            return list;
        }

        string ReadString()
        {
            StringBuilder sb = new StringBuilder();
            m_Pos++;
            while (m_Pos < m_Text.Length)
            {
                char c = m_Text[m_Pos++];
                if (c == '"')
                    return sb.ToString();
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (m_Pos >= m_Text.Length)
                    break;
                char e = m_Text[m_Pos++];
                switch (e)
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        if (m_Pos + 4 > m_Text.Length)
                            throw Error("bad \\u escape");
                        sb.Append((char)int.Parse(m_Text.Substring(m_Pos, 4), NumberStyles.HexNumber));
                        m_Pos += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            throw Error("unterminated string");
        }

        object ReadNumber()
        {
            int start = m_Pos;
            bool whole = true;
            if (m_Text[m_Pos] == '-')
                m_Pos++;
            while (m_Pos < m_Text.Length)
            {
                char c = m_Text[m_Pos];
                if (char.IsDigit(c))
                    m_Pos++;
                else if (c == '.' || c == 'e' || c == 'E' || c == '+' || c == '-')
                {
                    whole = false;
                    m_Pos++;
                }
                else
                    break;
            }
            string num = m_Text.Substring(start, m_Pos - start);
            long l;
            if (whole && long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                return l;
            return double.Parse(num, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        bool Word(string w)
        {
            if (string.CompareOrdinal(m_Text, m_Pos, w, 0, w.Length) != 0)
                return false;
            m_Pos += w.Length;
            return true;
        }

        bool Next(char c)
        {
            if (m_Pos < m_Text.Length && m_Text[m_Pos] == c)
            {
                m_Pos++;
                return true;
            }
            return false;
        }

        void SkipSpace()
        {
            while (m_Text != null && m_Pos < m_Text.Length && char.IsWhiteSpace(m_Text[m_Pos]))
                m_Pos++;
        }

        FormatException Error(string what)
        {
            return new FormatException("[JsonParser]" + what + " at " + m_Pos);
        }
    }
}
