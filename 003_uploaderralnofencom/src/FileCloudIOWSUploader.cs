/*
 * Logs in with the given user id and password to get a key, fetches an upload URL, posts the file
 * with that key, and builds a filecloud.io link from the ukey value in the reply.
 */
namespace uploader.ralnofen.com
{
    public class FileCloudIOWSUploader
    {
        public FileCloudIOWSUploader()
        {
        }
        public string[] Upload(string userid, string password, string file)
        {
            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web',Upload('https://secure.filecloud.io/api-fetch_apikey.api', 'POST', 'username=" + s.Encode(userid) + "&password=" + s.Encode(password) + "'));";
            script = script + "SetResult('AKEY',TagMatch(GetResult('Web'), '\"akey\":\"', '\"'));";
            script = script + "SetResult('Web3',Download('http://api.filecloud.io/api-fetch_upload_url.api'));";
            script = script + "SetResult('UploadUrl',TagMatch(GetResult('Web3'), '\"upload_url\":\"', '\"'));";
            script = script + "SetResult('UploadUrl',Replace(GetResult('UploadUrl'), '\\', ''));";
            script = script + "SetResult('Web2',UploadFile(GetResult('UploadUrl'), 'Filedata', '" + s.Encode(file) + "','akey', 'AKEY'));";
            // The key from step two is posted as the akey form field.
            script = script + "Format('http://filecloud.io/{0}', TagMatch(GetResult('Web2'), '\"ukey\":\"', '\"'));";

            return s.Multiple(script);

        }
    }
}
