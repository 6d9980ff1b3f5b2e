/*
 * Scripts one file upload: it fetches the page and reads the StartUpload form's action. It adds a
 * random 12-digit id with fixed flags, and scrapes sess_id and srv_tmp_url. The file goes up with
 * those values and tos, and the fn textarea's name is appended to the tusfiles.net address.
 * Multiple's string array for the script is returned.
 */
using System;


namespace uploader.ralnofen.com
{
    public class TusFilesWSUploader
    {
        private Random rnd = new Random();

        public TusFilesWSUploader()
        {
        }
        public string[] Upload(string file)
        {
            string uid = string.Empty;
            // The id always has 12 digits and can begin with zero, e.g. 071934586220.
            for (int i = 0; i < 12; i++)
            {
                uid = uid + rnd.Next(0, 10).ToString();
            }

            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web', Download('http://www.tusfiles.net'));";
            script = script + "SetResult('UploadType','file');";
            script = script + "SetResult('UID','" + s.Encode(uid) + "');";
            script = script + "SetResult('TOS','1');";
            script = script + "SetResult('UploadUrl',TagMatchSingle(GetResult('Web'),'return StartUpload(this);','action=\"','\"'));";
            script = script + "SetResult('UploadUrl',Format('{0}{1}&js_on=1&utype=anon&upload_type=file',GetResult('UploadUrl'),GetResult('UID')));";
            script = script + "SetResult('TmpUrl',TagMatchSingle(GetResult('Web'),'\"srv_tmp_url\"','value=\"', '\"'));";
            script = script + "SetResult('SessionID',TagMatchSingle(GetResult('Web'),'\"sess_id\"','value=\"', '\"'));";
            // Form names and stored names match up by position across the two comma lists, four in
            // each.
            script = script + "SetResult('Result',UploadFile(GetResult('UploadUrl'),'file_0', '" + s.Encode(file) + "', 'upload_type,sess_id,srv_tmp_url,tos', 'UploadType,SessionID,TmpUrl,TOS'));";
            script = script + "SetResult('ShortUrl', TagMatch(GetResult('Result'),'<textarea name=''fn''>', '<'));";
            // The final step is the only one not stored under a name, and it builds the link from
            // ShortUrl.
            script = script + "Format('http://tusfiles.net/{0}',GetResult('ShortUrl'));";

            return s.Multiple(script);
        }
    }
}
