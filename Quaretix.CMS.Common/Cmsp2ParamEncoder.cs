/*
 * Escapes parameter values for the Cmsp2 protocol and reverses that escaping. A value holding a
 * control character other than tab, LF or CR, or one that already begins with '^', is prefixed
 * with '^'. Inside such a value each backslash is doubled and each such control character becomes
 * a backslash plus two uppercase hex digits. Unprefixed values pass through both directions
 * unchanged, and Decode walks the text with a three-state machine that copies plain runs in
 * slices.
 */
using System;
using System.Text;

namespace Quaretix.CMS.Common
{
	internal class Cmsp2ParamEncoder: IParamEncoder
	{	
	
		public void Encode(object obj, StringBuilder dest)
		{
			if(dest == null) {
				throw new ArgumentNullException("dest");
			}
			dest.Append(Encode(obj));
		}
		
		/// <summary>
		/// A string argument binds to the string overload instead; other values go through
		/// Convert.ToString, which gives an empty string for null.
		/// </summary>
		public string Encode(object obj)
		{
            return Encode(Convert.ToString(obj));	
		}
		
		public string Encode(string s)
		{
		    // Null becomes empty, so null and empty values look the same once encoded.
		    if(s == null) {
		        return "";
		    }
		    return EncodeImpl(s);		    
		}
		
        private string EncodeImpl(string s)
        {	  
            // A leading '^' always forces escaping so the decoder's marker removal gives the value
            // back: "^x" encodes to "^^x" and decodes to "^x". An empty string skips the scan and
            // comes back unchanged.
            if(s.Length <= 0 || s[0] != '^') {
            	// Check whether it is required to use ^ encoding
            	// i.e. when any control character other than tab, LF or CR occurs
                bool encode_needed = false;
                for(int ii = 0; ii < s.Length; ++ ii) {
                    char letter = s[ii];
                    
                    if(letter < 32 && letter != '\t' && letter != '\n' && letter != '\r') {
                        encode_needed = true;
                        break;
                    }
                }
                if(!encode_needed) {
                    // ok, not needed
                    return s;
                }
            }
            
            // ok, escape
            StringBuilder sb = new StringBuilder(s.Length + 20);
            
            sb.Append('^');
            
            // Plain characters are not appended one by one: cpy_from marks the start of the
            // pending run and len_accum its length. The run is flushed whenever an escape is
            // written, and once more after the loop.
            int len_accum = 0;
            int cpy_from  = 0;
            
            for(int ii = 0; ii < s.Length; ++ ii) {
                char letter = s[ii];
                // Encode this character
                if(letter == '\\') {
                    // write (copy) the accumulated text
                    sb.Append(s, cpy_from, len_accum);
                    // set new copy_from & len_accum
                    cpy_from = ii + 1;
                    // Restarting the run after the backslash keeps it out of the copied text,
                    // since it is written doubled below.
                    len_accum = 0;
                    // write the substituted sequence
                    sb.Append(@"\\");
                    continue;
                } else if(letter < ' ') {
                    switch(letter) {
	            	    // ok, keep as is
                        case '\t':
                        case '\n':
                        case '\r':
                            // Tab, LF and CR fall out of the switch and are counted into the plain
                            // run like ordinary characters.
                            break;
                        default:
                            sb.Append(s, cpy_from, len_accum);
                            // new copy_from and len_accum
                            cpy_from = ii + 1;
                            len_accum = 0;
                            // write the substution sequence
                            sb.Append('\\');
                            // Only characters below 32 reach here, so the byte cast is exact; "a",
                            // U+0001, "b" becomes "^a\01b".
                            sb.Append(((byte)letter).ToString("X2"));
                            continue;
                    }
	            }
	            // copy nothing, append the character (will be appended in next iteration or at the end by this part of Enode)
	            len_accum += 1;
	        }
	        // 
            if(len_accum > 0) {
                sb.Append(s, cpy_from, len_accum);
            }
            return sb.ToString();
        }
		        
		public string Decode(string value, Encoding stream_encoding)
		{
		    // Null, empty and unprefixed values are returned as given.
		    if(value == null || value.Length == 0) {
                return value;
            }
            if(value[0] != '^') {
                return value;
            }
            int len = value.Length;
            int ii = 0;
            // lim is where the next copy starts and nonEscDataSeg is one past the last plain
            // character seen; starting lim at 1 drops the leading '^', which the first pass counts
            // as plain.
            int lim = 1;
            int nonEscDataSeg = 0;
            byte escByteValue = 0;
            
            DecodeState st = DecodeState.Text;
            
            StringBuilder text = new StringBuilder(value.Length);
            // Decode parms state machine
            for(ii = 0; ii != len; ++ ii) { // note that len is one more than max index 
                //
                //
                switch(st) {
                    case DecodeState.Text:
                        if(value[ii] == '\\') {
                            // escape detected
                            st = DecodeState.Escape;
                        } else {
                            nonEscDataSeg = ii + 1;
                        }
                        break;
                    case DecodeState.Escape:
                        // Backslash, n and q each flush the pending plain run, restart it after
                        // the escape letter, and append a backslash, a line feed or a double
                        // quote.
                        switch(value[ii]) {
                            case '\\':
                                text.Append(value, lim, nonEscDataSeg - lim);
                                lim = ii + 1;
                                nonEscDataSeg = lim;
                                //
                                text.Append('\\');
                                st = DecodeState.Text;
                                break;
                            case 'n':
                                text.Append(value, lim, nonEscDataSeg - lim);
                                lim = ii + 1;
                                nonEscDataSeg = lim;
                                //
                                text.Append('\n');
                                st = DecodeState.Text;
                                break;
                            case 'q':
                                text.Append(value, lim, nonEscDataSeg - lim);
                                lim = ii + 1;
                                nonEscDataSeg = lim;
                                //
                                text.Append('"');
                                st = DecodeState.Text;
                                break;
                            default:
                                // A hex digit of either case starts a byte escape holding the high
                                // nibble; any other letter returns to text and extends the run
                                // past it, so the backslash and letter stay as written.
                                if(char.IsDigit(value[ii])) {
                                    st = DecodeState.EscNum;
                                    escByteValue = (byte)(value[ii] - '0');
                                } else if(value[ii] >= 'a' && value[ii] <= 'f') {
                                    st = DecodeState.EscNum;
                                    escByteValue = (byte)(value[ii] - 'a' + 10);
                                } else if(value[ii] >= 'A' && value[ii] <= 'F') {
                                    st = DecodeState.EscNum;
                                    escByteValue = (byte)(value[ii] - 'A' + 10);
                                } else {
                                    st = DecodeState.Text;
                                    nonEscDataSeg = ii + 1;
                                }
                                break;
                        }
                        break;
                    case DecodeState.EscNum:
                    {
                        // attempt to decode rest - change state accordingly
                        byte nextval = 0;
                        bool isStateText = true;
                        if(char.IsDigit(value[ii])) {
                            st = DecodeState.EscNum;
                            nextval = (byte)(value[ii] - '0');
                        } else if(value[ii] >= 'a' && value[ii] <= 'f') {
                            st = DecodeState.EscNum;
                            nextval = (byte)(value[ii] - 'a' + 10);
                        } else if(value[ii] >= 'A' && value[ii] <= 'F') {
                            st = DecodeState.EscNum;
                            nextval = (byte)(value[ii] - 'A' + 10);
                        } else {
                            // A second character that is not hex ends the escape unfinished: the
                            // run is extended past it, so the backslash, first digit and this
                            // character are kept literally.
                            st = DecodeState.Text;
                            nonEscDataSeg = ii + 1;
                            isStateText = false;
                        }
                        
                        if(isStateText) {
                            // copy from lim to nonEscDataSeg (staying in text). Make sure not to copy anything when lim == nonEscDataSeg (condition may rise)
                            text.Append(value, lim, nonEscDataSeg - lim);
                        
                            lim = ii + 1;
                            nonEscDataSeg = lim;
                        
                            // The two digits form one byte that is turned into text through the
                            // stream encoding; "^x\0Ay" decodes to x, a line feed and y.
                            byte val = (byte)((escByteValue << 4) | nextval);
                        
                            text.Append(stream_encoding.GetString(new byte[] { val }));
                        
                            st = DecodeState.Text;
                        }
                        break;
                    }
                    default:
                        break;
                }
            }
            // processed all text and nonEscDataSeg are already over
            text.Append(value, lim, nonEscDataSeg - lim);
            //
            return text.ToString();		
		}

        /// <summary>
        /// States of Decode: plain text, just after a backslash, and after the first hex digit of a
        /// byte escape.
        /// </summary>
        private enum DecodeState {
            Text,
            Escape,
            EscNum
        }
	}
}
