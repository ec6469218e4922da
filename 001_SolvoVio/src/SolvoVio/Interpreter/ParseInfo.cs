using System.Collections.Generic;

namespace SolvoVio.Interpreter
{
    /// <summary>
    /// An error that the interpreter reports as "error,&lt;program&gt;,&lt;line&gt;,&lt;text&gt;".
    /// </summary>
    public class IParseErrorInfo
    {
        public string Source { get; set; }
        public string Line { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// The error reports among the lines of a reply.
        /// </summary>
        public static List<IParseErrorInfo> ParsingError(string msg)
        {
            List<IParseErrorInfo> errors = new List<IParseErrorInfo>();
            foreach (string line in msg.Split('\n'))
            {
                string[] fields = line.Trim().Split(new[] { ',' }, 4);
                if (fields.Length >= 3 && fields[0] == "error")
                {
                    errors.Add(new IParseErrorInfo { Source = fields[1], Line = fields[2], Message = fields.Length > 3 ? fields[3] : "" });
                }
            }
            return errors;
        }
    }

    /// <summary>
    /// Where the interpreter stands, reported as "msg,&lt;program&gt;,&lt;line&gt;".
    /// </summary>
    public class IParsePasueInfo
    {
        public string Source { get; set; }
        public string Line { get; set; }

        /// <summary>
        /// The position reports among the lines of a reply.
        /// </summary>
        public static List<IParsePasueInfo> ParsingPasue(string msg)
        {
            List<IParsePasueInfo> positions = new List<IParsePasueInfo>();
            foreach (string line in msg.Split('\n'))
            {
                string[] fields = line.Trim().Split(',');
                if (fields.Length >= 3 && fields[0] == "msg")
                {
                    positions.Add(new IParsePasueInfo { Source = fields[1], Line = fields[2] });
                }
            }
            return positions;
        }
    }
}
