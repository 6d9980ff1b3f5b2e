/*
 * Uploads a file by script to the ajaxUpload page. It takes the action of the form near
 * name="file", adds a random 12-digit id and flags, and derives srv_tmp_url from the action's host
 * instead of scraping it. It then posts the file with sess_id and tos, and prefixes the fn
 * textarea's text with the sharebeast.com address.
 */
using System;


namespace uploader.ralnofen.com
{
    public class ShareBeastWSUploader
    {
        private Random rnd = new Random();

        public ShareBeastWSUploader()
        {
        }
        public string[] Upload(string file)
        {
            string uid = string.Empty;
            // Produces 12 random digits as text, e.g. 560031927448.
            for (int i = 0; i < 12; i++)
            {
                uid = uid + rnd.Next(0, 10).ToString();
            }

            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web', Download('http://www.sharebeast.com/?op=ajaxUpload'));";
            script = script + "SetResult('upload_type','file');";
            script = script + "SetResult('UID','" + s.Encode(uid) + "');";
            script = script + "SetResult('TOS','1');";
            script = script + "SetResult('UploadUrl',TagMatchSingle(GetResult('Web'),'name=\"file\"','action=\"','\"'));";
            // The extended URL is stored as UploadUrl2 so that UploadUrl keeps the bare action,
            // which the TmpUrl step below needs.
            script = script + "SetResult('UploadUrl2',Format('{0}{1}&js_on=1&utype=anon&upload_type=file',GetResult('UploadUrl'),GetResult('UID')));";
            script = script + "SetResult('TmpUrl',Format('{0}/tmp',Substring(GetResult('UploadUrl'), '0', IndexOf(GetResult('UploadUrl'), '/', '7'))));";
            script = script + "SetResult('SessionID',TagMatchSingle(GetResult('Web'),'\"sess_id\"','value=\"', '\"'));";
            // The upload_type form field pairs with the stored name upload_type, which is set on
            // the second script step.
            script = script + "SetResult('Result',UploadFile(GetResult('UploadUrl2'),'file_0', '" + s.Encode(file) + "', 'upload_type,sess_id,srv_tmp_url,tos', 'upload_type,SessionID,TmpUrl,TOS'));";
            script = script + "SetResult('ShortUrl', TagMatch(GetResult('Result'),'<textarea name=''fn''>', '<'));";
            script = script + "Format('http://www.sharebeast.com/{0}',GetResult('ShortUrl'));";

            return s.Multiple(script);
        }
    }
}
