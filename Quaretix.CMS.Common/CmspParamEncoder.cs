/*
 * Converts values to an escaped text parameter form and back, using ISO-8859-2 for any character
 * that needs a numeric escape. Encode writes the value's text unchanged when nothing in it needs
 * escaping. Otherwise it writes a leading '^', copies plain runs in bulk and passes each character
 * that NeedsEncode flags to EncodeOneChar. Decode returns any string that does not start with '^'
 * as it is, and otherwise walks the rest through a three-state machine that undoes the escapes.
 * Both sides agree on the marker, the \q, \n and \\ escapes, and the two-hex-digit byte escapes.
 */
using System;
using System.Text;

namespace Quaretix.CMS.Common
{
    /// <summary>
    /// Rutiny na prevod textu na/z param
    /// spolecne pro produkcni i vyvojovy systemy
    /// </summary>
    internal class CmspParamEncoder : IParamEncoder
    {
        /// <summary>
        /// Shared by both directions: escaped characters become a single byte of this encoding, and
        /// decoded byte escapes are turned back into text with it.
        /// </summary>
        static Encoding m_IsoLatin2=Encoding.GetEncoding("iso-8859-2");
        /// <summary>
        /// States of Decode: plain text, just after a backslash, and after the first hex digit of a
        /// byte escape.
        /// </summary>
        enum DecodeState
        {
            Text,
            Escape,
            EscNum,
        }
        /// <summary>
        /// Appends the escaped form of one character. A tab, for example, becomes \09, its byte
        /// 0x09 written as two upper-case hex digits.
        /// </summary>
        internal void EncodeOneChar(char c, StringBuilder sb)
        {
            switch (c)
            {
                case '"':
                    sb.Append(@"\q");
                    break;

                case '\n':
                    sb.Append(@"\n");
                    break;

                case '\\':
                    sb.Append(@"\\");
                    break;

                default:
                    if (c < ' ' || c >= 128)
                    {
                        byte[] x=m_IsoLatin2.GetBytes(new char[]{c});
                        sb.Append(@"\");
                        sb.Append(x[0].ToString("X2"));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        /// <summary>
        /// Tells whether the character at offset ofs of the source must go through EncodeOneChar;
        /// its cases match the special cases there.
        /// </summary>
        internal bool NeedsEncode(char c, int ofs)
        {
            switch (c)
            {
                case '"':
                case '\n':
                case '\\':
                    return true;

                // A leading '^' forces the prefixed form so that Decode does not strip it. "^abc"
                // encodes as "^^abc", because EncodeOneChar writes the '^' as is and Decode drops
                // only the first one.
                case '^':
                    // jako prvni znak je v orig. implementaci to povazovano za encode "^", ostatní za běžný znak
                    return (ofs == 0);

                default:
                    return c < ' ' || c >= 128;
            }
        }
        /// <summary>
        /// Any object is encoded through its ToString text, so a null object throws
        /// NullReferenceException in the appending overload.
        /// </summary>
        public string Encode(object obj)
        {
            StringBuilder sb=new StringBuilder();
            Encode(obj, sb);
            return sb.ToString();
        }
        public string Encode(string s)
        {
            // A null string yields an empty parameter rather than an exception.
            if (s==null) return "";
            StringBuilder sb=new StringBuilder();
            Encode(s, sb);
            return sb.ToString();
        }
        /// <summary>
        /// Prevod na cms-param, append do stringbuilder
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="dest"></param>
        public void Encode(object obj, StringBuilder dest)
        {
            // Scans to the first character that needs escaping; if there is none, the text is
            // appended unchanged and no '^' is added.
            string s=obj.ToString();

            int need_len=s.Length;
            int run=0;
            while (run<need_len)
            {
                if (NeedsEncode(s[run], run)) break;
                ++run;
            }
            if (run==need_len) { dest.Append(s); return; }
            dest.EnsureCapacity(dest.Length + (s.Length*2));  // hodna rezerva a prvni vypocet ....
            // Example: for a"b the scan stops at offset 1, so the output is '^', then "a", then
            // \q, then "b" from the tail append: ^a\qb.
            dest.Append('^');
            dest.Append(s,0,run);
            EncodeOneChar(s[run],dest);
            ++run;
            int chars_to_copy=0;
            // from_run marks the start of the current plain run and chars_to_copy its length. Each
            // escaped character flushes the run first, which keeps the output in input order.
            int from_run=run;
            while (run<need_len)
            {
                if (!NeedsEncode(s[run], run)) 
                    ++chars_to_copy;
                else
                {
                    dest.Append(s, from_run, chars_to_copy);
                    from_run=run+1;
                    chars_to_copy=0;
                    EncodeOneChar(s[run],dest);
                }
                ++run;
            }   
            // tady zapsat zbytek na konci
            if (chars_to_copy>0)
                dest.Append(s,from_run,chars_to_copy);
        }

        /// <summary>
        /// preklad nezakodovaneho textu z param na C# string
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public string Decode(string value, Encoding stream_encoding)
        {
            // Null stays null, and empty or unprefixed text is returned as is, so only values
            // written in the '^' form are decoded.
            if (value == null) return null;
            if (value.Length == 0) return value;
            if (value[0] != '^') return value;

            // vstupni parametry funkce
            int value_len=value.Length;
            // pokud je prvni znak '^', pak projde kodovani
            int from_pos=0;

            // zacatek textu ktery se nezmeni
            int keep_text_begin = 1;
            // posledni pozice, ktera se zmenila (pri copy ignored znak)
            int keep_text_abs = 0;
            // horni polovina bajtu z escape sekvence
            byte hi_nibble = 0;

            // keep_text_begin..keep_text_abs is a pending span of plain source text. It is
            // appended in one piece just before each decoded character and once more after the
            // loop; starting at 1 skips the '^'.
            StringBuilder new_text = new StringBuilder(value.Length);
            // zacatek textu ktory se nema copy
            from_pos = 0;
            DecodeState state=DecodeState.Text;
            // Because the code after the loop only flushes the pending span, an escape cut off by
            // the end of the string, such as a trailing \ or \4, is dropped.
            for (; from_pos != value_len; from_pos++)
            {
                switch (state)
                {
                    case DecodeState.Text:
                        // A backslash does not extend the pending span, so when the escape
                        // completes, the backslash itself is never copied.
                        if (value[from_pos] == '\\')
                        {
                            state = DecodeState.Escape;
                        }
                        else
                        {
                            keep_text_abs = from_pos + 1;
                        }
                        break;

                    case DecodeState.Escape:
                        switch (value[from_pos])
                        {
                            // Each recognized escape flushes the pending span, appends its
                            // character and restarts the span just after the escape.
                            case '\\':
                                // zapsat znak
                                new_text.Append(value, keep_text_begin, keep_text_abs - keep_text_begin);
                                keep_text_begin = from_pos + 1;
                                keep_text_abs = keep_text_begin;
                                new_text.Append('\\');
                                state = DecodeState.Text;
                                break;
                            case 'n':
                                // new line
                                new_text.Append(value, keep_text_begin, keep_text_abs - keep_text_begin);
                                keep_text_begin = from_pos + 1;
                                keep_text_abs = keep_text_begin;
                                new_text.Append('\n');
                                state = DecodeState.Text;
                                break;
                            case 'q':
                                new_text.Append(value, keep_text_begin, keep_text_abs - keep_text_begin);
                                keep_text_begin = from_pos + 1;
                                keep_text_abs = keep_text_begin;
                                new_text.Append('"');
                                state = DecodeState.Text;
                                break;
                            default:
                                // A hex digit in either case starts a byte escape, and its value
                                // is kept as the high half of the byte.
                                if (Char.IsDigit(value[from_pos]))
                                {
                                    state = DecodeState.EscNum;
                                    hi_nibble = (byte)(value[from_pos] - '0');
                                }
                                else if (value[from_pos] >= 'a' && value[from_pos] <= 'f')
                                {
                                    state = DecodeState.EscNum;
                                    hi_nibble = (byte)(value[from_pos] - 'a' + 10);
                                }
                                else if (value[from_pos] >= 'A' && value[from_pos] <= 'F')
                                {
                                    state = DecodeState.EscNum;
                                    hi_nibble = (byte)(value[from_pos] - 'A' + 10);
                                }
                                else
                                {
                                    // Any other character after a backslash is not an escape.
                                    // Extending the span over it keeps both the backslash and that
                                    // character as literal text, so \x decodes to \x.
                                    state = DecodeState.Text;
                                    keep_text_abs = from_pos + 1;
                                }
                                break;
                        }
                        break;
                    case DecodeState.EscNum:
                        byte lo_nibble;
                        bool convertNeeded;
                        if (Char.IsDigit(value[from_pos]))
                        {
                            state = DecodeState.EscNum;
                            lo_nibble = (byte)(value[from_pos] - '0');
                            convertNeeded = true;
                        }
                        else if (value[from_pos] >= 'a' && value[from_pos] <= 'f')
                        {
                            state = DecodeState.EscNum;
                            lo_nibble = (byte)(value[from_pos] - 'a' + 10);
                            convertNeeded = true;
                        }
                        else if (value[from_pos] >= 'A' && value[from_pos] <= 'F')
                        {
                            state = DecodeState.EscNum;
                            lo_nibble = (byte)(value[from_pos] - 'A' + 10);
                            convertNeeded = true;
                        }
                        else
                        {
                            // A non-hex second digit likewise keeps the backslash, the first digit
                            // and this character as literal text.
                            state = DecodeState.Text;
                            keep_text_abs = from_pos + 1;
                            lo_nibble = 0;
                            // hi_nibble obsahuje nepotrebny obsah
                            convertNeeded = false;
                        }
                        if (convertNeeded)
                        {
                            // jsou ok
                            new_text.Append(value, keep_text_begin, keep_text_abs - keep_text_begin);
                            keep_text_begin = from_pos + 1;
                            keep_text_abs = keep_text_begin;

                            // Two digits form one byte: \09 gives (0 << 4) | 9 = 0x09, which
                            // decodes to a tab.
                            byte data_byte = (byte)((hi_nibble << 4) | lo_nibble);
                            new_text.Append(m_IsoLatin2.GetString(new byte[] { data_byte }));
                            state = DecodeState.Text;
                        }
                        break;
                }
            }
            // posledni cast se zapise
            new_text.Append(value, keep_text_begin, keep_text_abs - keep_text_begin);
            return new_text.ToString();
        }
    }
}
