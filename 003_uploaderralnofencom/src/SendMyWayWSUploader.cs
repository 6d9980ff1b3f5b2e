/*
 * Uploads a file via a generated script. It downloads the page and extends the StartUpload form
 * action with 12 random digits and fixed flags. It scrapes sess_id and srv_tmp_url, posts the file
 * with those and tos, and joins the fn textarea's text to the sendmyway.com address. Whatever
 * Multiple returns for the script is the result.
 */
using System;


namespace uploader.ralnofen.com
{
    public class SendMyWayWSUploader
    {
        private Random rnd = new Random();

        public SendMyWayWSUploader()
        {
        }
        public string[] Upload(string file)
        {
            string uid = string.Empty;
            // Builds the 12-digit id one random digit at a time, e.g. 300128475196.
            for (int i = 0; i < 12; i++)
            {
                uid = uid + rnd.Next(0, 10).ToString();
            }

            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web', Download('http://www.sendmyway.com'));";
            script = script + "SetResult('UploadType','file');";
            script = script + "SetResult('UID','" + s.Encode(uid) + "');";
            script = script + "SetResult('TOS','1');";
            // This marker has no trailing semicolon, so it matches the form tag whether or not one
            // follows StartUpload(this).
            script = script + "SetResult('UploadUrl',TagMatchSingle(GetResult('Web'),'return StartUpload(this)','action=\"','\"'));";
            script = script + "SetResult('UploadUrl',Format('{0}{1}&js_on=1&utype=anon&upload_type=file',GetResult('UploadUrl'),GetResult('UID')));";
            script = script + "SetResult('TmpUrl',TagMatchSingle(GetResult('Web'),'\"srv_tmp_url\"','value=\"', '\"'));";
            script = script + "SetResult('SessionID',TagMatchSingle(GetResult('Web'),'\"sess_id\"','value=\"', '\"'));";
            // Values are bound to form names by list position, so upload_type gets UploadType and
            // tos gets TOS.
            script = script + "SetResult('Result',UploadFile(GetResult('UploadUrl'),'file_0', '" + s.Encode(file) + "', 'upload_type,sess_id,srv_tmp_url,tos', 'UploadType,SessionID,TmpUrl,TOS'));";
            script = script + "SetResult('ShortUrl', TagMatch(GetResult('Result'),'<textarea name=''fn''>', '<'));";
            script = script + "Format('http://www.sendmyway.com/{0}',GetResult('ShortUrl'));";

            return s.Multiple(script);
        }
    }
}
