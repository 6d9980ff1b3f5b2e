/*
 * Uploads one file by scripting a fetch of uploadcore.com, while the upload itself goes to a
 * server under uploadcore.net. The upload host prefix is captured from the text in front of the
 * fixed .net cgi-bin path. The full URL is rebuilt with a random 12-digit id and flags, and the
 * file is posted with the scraped sess_id and srv_tmp_url. The fn textarea's text is appended to
 * the uploadcore.com address.
 */
using System;


namespace uploader.ralnofen.com
{
    public class UploadCoreWSUploader
    {
        private Random rnd = new Random();

        public UploadCoreWSUploader()
        {
        }
        public string[] Upload(string file)
        {
            string uid = string.Empty;
            // Twelve iterations give a 12-digit id, e.g. 110397826454.
            for (int i = 0; i < 12; i++)
            {
                uid = uid + rnd.Next(0, 10).ToString();
            }

            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web', Download('http://www.uploadcore.com'));";
            script = script + "SetResult('UploadType','file');";
            script = script + "SetResult('UID','" + s.Encode(uid) + "');";
            script = script + "SetResult('TOS','checked');";
            // The capture runs from a double quote up to the fixed path and so holds the scheme
            // and server part only.
            script = script + "SetResult('UploadUrl',TagMatchFromBehind(GetResult('Web'),'\"','.uploadcore.net/cgi-bin/upload.cgi?upload_id='));";
            script = script + "SetResult('UploadUrl',Format('{0}.uploadcore.net/cgi-bin/upload.cgi?upload_id={1}&js_on=1&utype=anon&upload_type=file',GetResult('UploadUrl'),GetResult('UID')));";
            script = script + "SetResult('TmpUrl',TagMatchSingle(GetResult('Web'),'\"srv_tmp_url\"','value=\"', '\"'));";
            script = script + "SetResult('SessionID',TagMatchSingle(GetResult('Web'),'\"sess_id\"','value=\"', '\"'));";
            script = script + "SetResult('Result',UploadFile(GetResult('UploadUrl'),'file_0', '" + s.Encode(file) + "', 'upload_type,sess_id,srv_tmp_url,tos', 'UploadType,SessionID,TmpUrl,TOS'));";
            script = script + "SetResult('ShortUrl', TagMatch(GetResult('Result'),'<textarea name=''fn''>', '<'));";
            script = script + "Format('http://www.uploadcore.com/{0}',GetResult('ShortUrl'));";

            return s.Multiple(script);
        }
    }
}
