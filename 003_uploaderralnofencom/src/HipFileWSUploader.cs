/*
 * Scripts an upload of one file. The page is downloaded, the StartUpload form's action is taken
 * and extended with a random 12-digit id, and the hidden sess_id and srv_tmp_url values are
 * scraped. The file is posted with these values and tos, and the text inside the reply's fn
 * textarea is appended to the hipfile.com address. The result is Multiple's string array for the
 * script.
 */
using System;


namespace uploader.ralnofen.com
{
    public class HipFileWSUploader
    {

        private Random rnd = new Random();

        public HipFileWSUploader()
        {
        }

        public string[] Upload(string file)
        {
            string uid = string.Empty;

            // Loop runs exactly 12 times, so the id is always 12 characters, e.g. 915002384761.
            for (int i = 0; i < 12; i++)
            {
                uid = uid + rnd.Next(0, 10).ToString();
            }

            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web', Download('http://www.hipfile.com'));";
            script = script + "SetResult('UploadType','file');";
            script = script + "SetResult('UID','" + s.Encode(uid) + "');";
            script = script + "SetResult('TOS','1');";
            script = script + "SetResult('UploadUrl',TagMatchSingle(GetResult('Web'),'return StartUpload(this);','action=\"','\"'));";
            script = script + "SetResult('UploadUrl',Format('{0}{1}&js_on=1&utype=anon&upload_type=file',GetResult('UploadUrl'),GetResult('UID')));";
            script = script + "SetResult('TmpUrl',TagMatchSingle(GetResult('Web'),'\"srv_tmp_url\"','value=\"', '\"'));";
            script = script + "SetResult('SessionID',TagMatchSingle(GetResult('Web'),'\"sess_id\"','value=\"', '\"'));";
            // The file field is file_0. The form names in the first list pair by position with the
            // stored names in the second.
            script = script + "SetResult('Result',UploadFile(GetResult('UploadUrl'),'file_0', '" + s.Encode(file) + "', 'upload_type,sess_id,srv_tmp_url,tos', 'UploadType,SessionID,TmpUrl,TOS'));";
            // Doubled single quotes put a quote inside the quoted marker. The name runs up to the
            // next '<'.
            script = script + "SetResult('ShortUrl', TagMatch(GetResult('Result'),'<textarea name=''fn''>', '<'));";
            script = script + "Format('http://hipfile.com/{0}',GetResult('ShortUrl'));";

            return s.Multiple(script);
        }
    }
}
