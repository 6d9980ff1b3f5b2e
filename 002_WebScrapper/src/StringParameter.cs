using System.Collections.Generic;

namespace WebScrapper
{
    /// <summary>
    /// A command's result: one value in Parameter, or a list in SubParameters.
    /// </summary>
    public class StringParameter
    {
        public string Parameter = string.Empty;
        public List<string> SubParameters = new List<string>();

        public string GetParamOrFirstChild()
        {
            if (!string.IsNullOrEmpty(Parameter))
                return Parameter;

            if (SubParameters.Count > 0)
                return SubParameters[0];

            return string.Empty;
        }
    }
}
