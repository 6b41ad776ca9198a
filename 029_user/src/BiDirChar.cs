/*
 * Swaps the Unicode bidirectional control characters (marks, embeddings, overrides and isolates)
 * for plain ASCII tokens and back again. The static constructor builds the one-character strings
 * once, Encode replaces each of them with its token, and Decode puts them back.
 */
using System;

namespace user
{
    /// <summary>
    /// To avoid presenting the ClearText Unicode directly to the browsers, it is encoded.
    /// </summary>
    public class BiDirChar
    {
        /// <summary>
        /// Each field holds the single control character whose code point ends in the field's
        /// suffix; for example, BI2e holds U+202E.
        /// </summary>
        private static string BI0f;
        private static string BI0e;
        private static string BI2a;
        private static string BI2b;
        private static string BI2c;
        private static string BI2d;
        private static string BI2e;
        private static string BI66;
        private static string BI67;
        private static string BI68;
        private static string BI69;

        /// <summary>
        /// Runs once before the class is first used, so both methods see filled fields.
        /// </summary>
        static BiDirChar()
        {
            BI0f = new string((char)0x200F, 1);
            BI0e = new string((char)0x200E, 1);
            BI2a = new string((char)0x202A, 1);
            BI2b = new string((char)0x202B, 1);
            BI2c = new string((char)0x202C, 1);
            BI2d = new string((char)0x202D, 1);
            BI2e = new string((char)0x202E, 1);
            BI66 = new string((char)0x2066, 1);
            BI67 = new string((char)0x2067, 1);
            BI68 = new string((char)0x2068, 1);
            BI69 = new string((char)0x2069, 1);
        }

        public static string Encode(
            string s)
        {
            return s .Replace(BI0f, "((0f))")
                     .Replace(BI0e, "((0e))")
                     .Replace(BI2a, "((2a))")
                     .Replace(BI2b, "((2b))")
                     .Replace(BI2c, "((2c))")
                     .Replace(BI2d, "((2d))")
                     .Replace(BI2e, "((2e))")
                     .Replace(BI66, "((66))")
                     .Replace(BI67, "((67))")
                     .Replace(BI68, "((68))")
                     .Replace(BI69, "((69))");
            }

        public static string Decode(
            string s)
        {
            // Any token that was already in the text before Encode also comes back as a control
            // character, because Decode cannot tell it apart from an encoded one.
            return s .Replace("((0f))", BI0f)
                     .Replace("((0e))", BI0e)
                     .Replace("((2a))", BI2a)
                     .Replace("((2b))", BI2b)
                     .Replace("((2c))", BI2c)
                     .Replace("((2d))", BI2d)
                     .Replace("((2e))", BI2e)
                     .Replace("((66))", BI66)
                     .Replace("((67))", BI67)
                     .Replace("((68))", BI68)
                     .Replace("((69))", BI69);
        }
    }
}
