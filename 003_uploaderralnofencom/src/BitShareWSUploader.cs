/*
 * Uploads one local file by building a text script for WebScrapper.Scrapper and returning the
 * string array that Multiple gives back for it. The script fetches the site's page, scrapes the
 * upload form's action and three hidden values, posts the file with them, and then cuts text out
 * of the reply. Each step stores a value under a name that later steps read with GetResult, so the
 * steps must stay in this order.
 */
using System;


namespace uploader.ralnofen.com
{
    public class BitShareWSUploader
    {
        private Random rnd = new Random();

        public BitShareWSUploader()
        {
        }
        public string[] Upload(string file)
        {
            string uid = string.Empty;
            // Builds a 12-character id of decimal digits, for example 048213975061; leading zeros
            // are kept because the digits are joined as text.
            for (int i = 0; i < 12; i++)
            {
                uid = uid + rnd.Next(0, 10).ToString();
            }

            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web', Download('http://www.bitshare.com'));";
            script = script + "SetResult('UploadType','file');";
            script = script + "SetResult('UID','" + s.Encode(uid) + "');";
            script = script + "SetResult('TOS','checked');";
            // The scraped action gets '?X-Progress-ID=undefined' plus the id, e.g. action +
            // '?X-Progress-ID=undefined048213975061'.
            script = script + "SetResult('UploadUrl',Format('{0}?X-Progress-ID=undefined{1}', TagMatchSingle(GetResult('Web'),'id=\"uploadform\"','action=\"','\"'), GetResult('UID')));";
            script = script + "SetResult('APCProgress',TagMatchSingle(GetResult('Web'),'\"APC_UPLOAD_PROGRESS\"','value=\"','\"'));";
            script = script + "SetResult('APCGroup',TagMatchSingle(GetResult('Web'),'\"APC_UPLOAD_USERGROUP\"','value=\"', '\"'));";
            script = script + "SetResult('APCIdentifier',TagMatchSingle(GetResult('Web'),'\"UPLOAD_IDENTIFIER\"','value=\"', '\"'));";
            script = script + "SetResult('Result',UploadFileDouble(GetResult('UploadUrl'),'file[]', '" + s.Encode(file) + "', 'APC_UPLOAD_PROGRESS,APC_UPLOAD_USERGROUP,UPLOAD_IDENTIFIER', 'APCProgress,APCGroup,APCIdentifier'));";
            script = script + "Filter(TagMatch(GetResult('Result'),'onClick=\"this.focus();this.select();\">', '</textarea>'), '0');";

            return s.Multiple(script);
        }
    }
}
