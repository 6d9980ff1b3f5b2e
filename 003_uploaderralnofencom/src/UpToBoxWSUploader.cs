/*
 * Uploads one file by scripting a fetch of the page. No form action is read: the upload host
 * prefix is found in front of a fixed cgi-bin path, and the full upload URL is rebuilt with a
 * random 12-digit id and flags. The file is posted with the scraped sess_id and srv_tmp_url, and
 * the reply's fn textarea text is joined to the uptobox.com address.
 */
using System;


namespace uploader.ralnofen.com
{
    public class UpToBoxWSUploader
    {
        private Random rnd = new Random();

        public UpToBoxWSUploader()
        {
        }
        public string[] Upload(string file)
        {
            string uid = string.Empty;
            // Twelve random decimal digits, e.g. 284610093757.
            for (int i = 0; i < 12; i++)
            {
                uid = uid + rnd.Next(0, 10).ToString();
            }

            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web', Download('http://www.uptobox.com'));";
            script = script + "SetResult('UploadType','file');";
            script = script + "SetResult('UID','" + s.Encode(uid) + "');";
            script = script + "SetResult('TOS','checked');";
            // Captures the text lying between a double quote and the fixed path, which is the
            // scheme and server part of the upload link.
            script = script + "SetResult('UploadUrl',TagMatchFromBehind(GetResult('Web'),'\"','.uptobox.com/cgi-bin/upload.cgi?upload_id='));";
            script = script + "SetResult('UploadUrl',Format('{0}.uptobox.com/cgi-bin/upload.cgi?upload_id={1}&js_on=1&utype=anon&upload_type=file',GetResult('UploadUrl'),GetResult('UID')));";
            script = script + "SetResult('TmpUrl',TagMatchSingle(GetResult('Web'),'\"srv_tmp_url\"','value=\"', '\"'));";
            script = script + "SetResult('SessionID',TagMatchSingle(GetResult('Web'),'\"sess_id\"','value=\"', '\"'));";
            script = script + "SetResult('Result',UploadFile(GetResult('UploadUrl'),'file_0', '" + s.Encode(file) + "', 'upload_type,sess_id,srv_tmp_url,tos', 'UploadType,SessionID,TmpUrl,TOS'));";
            script = script + "SetResult('ShortUrl', TagMatch(GetResult('Result'),'<textarea name=''fn''>', '<'));";
            script = script + "Format('http://www.uptobox.com/{0}',GetResult('ShortUrl'));";

            return s.Multiple(script);
        }
    }
}
