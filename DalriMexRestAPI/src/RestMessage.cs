/*
 * Holds one parsed HTTP response: status code, phrase, header, charset, date, version and body,
 * with defaults that stay when headers are absent. A static table maps codes to default phrases
 * and to whether the number is printed. ResponseCodeToString builds a log string from that table,
 * and IsResponse2xx and IsResponseSuccess classify the code, the latter also accepting two
 * override codes above 20000.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace DalriMex.RestAPI
{
    /// <summary>
    /// A class to store a REST API message
    /// </summary>
    public class RestMessage
    {
        public enum ResultCode
        {
            RESTMSG_RESULT_CODE_UNKNOWN = -11,
            RESTMSG_RESULT_CODE_ERROR = -1,
            RESTMSG_RESULT_CODE_OK = 200,
            RESTMSG_RESULT_CODE_ACCEPTED = 202,
            RESTMSG_RESULT_CODE_BADREQUEST = 400,
            RESTMSG_RESULT_CODE_UNAUTHORIZED = 401,
            RESTMSG_RESULT_CODE_FORBIDDEN = 403,
            RESTMSG_RESULT_CODE_NOTFOUND = 404,
            RESTMSG_RESULT_CODE_SERVERERROR = 500,
            RESTMSG_RESULT_CODE_OVERRIDE_TIMEOUT = 20001,
            RESTMSG_RESULT_CODE_OVERRIDE_UNAVAILABLE = 20002
        };

        /// <summary>
        /// Stays -1 until ParseHTTPHeader reads a status line; a non-numeric status writes 0.
        /// </summary>
        public int code = (int)ResultCode.RESTMSG_RESULT_CODE_ERROR;

        public int header_length = 0;
        /// <summary>
        /// Set from Content-Length while reading; ReadHTTPResponse later overwrites it with the
        /// decoded body's char count.
        /// </summary>
        public int content_length = 0;

        public String phrase = "";
        /// <summary>
        /// Used to decode the body when Content-Type carries no charset.
        /// </summary>
        public String charset = "utf-8";
        public String sDateTime = "";
        public String version = "";//Value of "Fac-Api-Version"
        public bool chunked = false;

        /// <summary>
        /// content stays null when a response has neither a body length nor chunked encoding.
        /// </summary>
        public String header = null;
        public String content = null;

        /// <summary>
        /// Each entry is (code, default phrase, whether the number is printed before the phrase).
        /// Entry 0 is the fallback for unlisted codes, so it must stay first.
        /// </summary>
        public static readonly ReadOnlyCollection<(int, string, bool)> m_arrDefaultPhrase_s =
        new ReadOnlyCollection<(int, string, bool)>
        (new[] {
            ((int)ResultCode.RESTMSG_RESULT_CODE_UNKNOWN, "Unknown Code", true),
            ((int)ResultCode.RESTMSG_RESULT_CODE_ERROR, "Error", false),
            ((int)ResultCode.RESTMSG_RESULT_CODE_OK, "OK", true),
            ((int)ResultCode.RESTMSG_RESULT_CODE_ACCEPTED, "Accepted", true),

            //400 errors
            ((int)ResultCode.RESTMSG_RESULT_CODE_BADREQUEST, "Bad Request", true),
            ((int)ResultCode.RESTMSG_RESULT_CODE_UNAUTHORIZED, "Unauthorized", true),
            ((int)ResultCode.RESTMSG_RESULT_CODE_FORBIDDEN, "Forbidden", true),
            ((int)ResultCode.RESTMSG_RESULT_CODE_NOTFOUND, "Not Found", true),

            //500
            ((int)ResultCode.RESTMSG_RESULT_CODE_SERVERERROR, "Internal Server Error", true),

            //VPN override tags phases
            ((int)ResultCode.RESTMSG_RESULT_CODE_OVERRIDE_TIMEOUT, "Allow Logon Override For Timeout", false),
            ((int)ResultCode.RESTMSG_RESULT_CODE_OVERRIDE_UNAVAILABLE, "Allow Logon Override For Destination Unavailable", false)
            });

        public RestMessage()
        {

        }

        /// <summary>
        /// Looks up the code, falling back to entry 0: 404 with no phrase gives "404 Not Found",
        /// 20001 gives just its phrase, and 302 gives "302 Unknown Code". A received phrase
        /// replaces the default. message is appended in brackets and wins over content; otherwise
        /// content over 200 chars goes to loggerForBigContext, when given, instead of the result.
        /// </summary>
        public String ResponseCodeToString(bool include_content = false, System.Action<object> loggerForBigContext = null, string message = null)
        {
            String strRetval = "";
            int defaultPhraseIndex = 0; //Defaults to Unknown
            for(int i=0; i<m_arrDefaultPhrase_s.Count(); i++)
            {
                if(m_arrDefaultPhrase_s[i].Item1 == this.code)
                {
                    defaultPhraseIndex = i;
                    break;
                }
            }
            if(m_arrDefaultPhrase_s[defaultPhraseIndex].Item3)
            {
                strRetval = Convert.ToString(code);
                strRetval += " ";
            }
            strRetval += (phrase.Length > 0) ? phrase : m_arrDefaultPhrase_s[defaultPhraseIndex].Item2;

            if(message!=null)
                strRetval = strRetval + " [" + message + "]";
            else if (include_content)
            {
                if (content_length > 200 && loggerForBigContext!=null)
                    loggerForBigContext("[" + content + "]");
                else if (content_length > 0)
                    strRetval = strRetval + " [" + content + "]";
            }
            return strRetval;
        }

        //returns true if code == 200 or 202
        public bool IsResponse2xx()
        {
            return this.code == (int)ResultCode.RESTMSG_RESULT_CODE_OK || this.code == (int)ResultCode.RESTMSG_RESULT_CODE_ACCEPTED;
        }

        /// <summary>
        /// Like IsResponse2xx, but also counts the two override codes as success.
        /// </summary>
        public bool IsResponseSuccess()
        {
            if( this.code == (int)ResultCode.RESTMSG_RESULT_CODE_OK ||
                this.code == (int)ResultCode.RESTMSG_RESULT_CODE_ACCEPTED ||
                this.code == (int)ResultCode.RESTMSG_RESULT_CODE_OVERRIDE_TIMEOUT ||
                this.code == (int)ResultCode.RESTMSG_RESULT_CODE_OVERRIDE_UNAVAILABLE
                )
                return true;

            return false;
        }
    }
}
