using System.Collections.Generic;

namespace WebScrapper
{
    /// <summary>
    /// One parsed command or quoted literal, with the arguments found between its parentheses.
    /// </summary>
    public class ParserObject
    {
        public string Command = string.Empty;
        public bool Open = false;
        public bool IsLiteral = false;
        public List<ParserObject> Childs = new List<ParserObject>();
    }
}
