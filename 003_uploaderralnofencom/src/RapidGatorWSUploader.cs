/*
 * Logs in with email and password, reads form_url from the reply and adds a random 32-digit id. It
 * then posts the file with no extra fields and queries a jsonprogress address built from the same
 * id. The download_url is read from that JSON.
 */
using System;


namespace uploader.ralnofen.com
{
    public class RapidGatorWSUploader
    {
        private Random rnd = new Random();

        public RapidGatorWSUploader()
        {
        }
        public string[] Upload(string userid, string password, string file)
        {
            string uid = string.Empty;
            // The 32-digit id is made once and spliced into both the upload URL and the progress
            // query.
            for (int i = 0; i < 32; i++)
            {
                uid = uid + rnd.Next(0, 10).ToString();
            }

            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web',Upload('https://rapidgator.net/auth/login', 'POST', 'LoginForm[email]=" + s.Encode(userid) + "&LoginForm[password]=" + s.Encode(password) + "'));";
            script = script + "SetResult('UploadUrlX',TagMatch(GetResult('Web'),'var form_url = \"','\"')));";
            script = script + "SetResult('UploadUrl',Format('{0}" + s.Encode(uid) + "&folder_id=0',GetResult('UploadUrlX')));";
            script = script + "SetResult('Web2',UploadFile(GetResult('UploadUrl'), 'file', '" + s.Encode(file) + "','', ''));";
            // %5B and %5D are percent-encoded square brackets, so the query carries data[0][uuid]
            // set to the id and data[0][start_time] set to 1. '&X-Progress-ID=' is first removed
            // from the scraped form_url.
            script = script + "SetResult('CheckUrl',Format('{0}/jsonprogress&data%5B0%5D%5Buuid%5D=" + s.Encode(uid) + "&data%5B0%5D%5Bstart_time%5D={1}', Replace(GetResult('UploadUrlX'), '&X-Progress-ID=',''),'1'));";

            script = script + "SetResult('Web3',Download(GetResult('CheckUrl')));";
            
            // The C# '\\' is a single backslash in the script, so escaped slashes in the JSON
            // value are dropped.
            script = script + "Replace(TagMatch(GetResult('Web3'), 'download_url\":\"', '\"'), '\\','');";

            return s.Multiple(script);

        }
    }
}
