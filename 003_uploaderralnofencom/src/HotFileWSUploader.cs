/*
 * Logs in with user id and password, takes an upload link from the login reply, posts the file
 * with iagree set, and reads the value of the url text field from the reply.
 */
namespace uploader.ralnofen.com
{
    public class HotFileWSUploader
    {

        public HotFileWSUploader()
        {
        }
        public string[] Upload(string userid, string password, string file)
        {
            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web',Upload('https://www.hotfile.com/login.php', 'POST', 'returnto=/&user=" + s.Encode(userid) + "&pass=" + s.Encode(password) + "'));";
            script = script + "SetResult('UploadUrl',TagMatch(GetResult('Web'),'http://u', '\"')));";
            script = script + "SetResult('UploadUrl',Format('http://u{0}',GetResult('UploadUrl')));";
            script = script + "SetResult('iagree','checked')));";
            // The upload posts the file as uploads[] with one extra field, iagree.
            script = script + "SetResult('Web2',UploadFile(GetResult('UploadUrl'), 'uploads[]', '" + s.Encode(file) + "','iagree', 'iagree'));";
            script = script + "TagMatch(GetResult('Web2'), 'id=\"url\" class=\"textfield\" value=\"', '\"');";

            return s.Multiple(script);

        }
    }
}
