/*
 * Uploads one file to a fixed upload.php address with the action, agree and terms fields set, then
 * reads the value of the text input named link from the reply.
 */
namespace uploader.ralnofen.com
{
    public class YourFileLinkWSUploader
    {

        public YourFileLinkWSUploader()
        {
        }
        public string[] Upload(string file)
        {
            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web', Download('http://www.YourFileLink.com'));";
            script = script + "SetResult('action','upload_process');";
            script = script + "SetResult('agree','yes');";
            script = script + "SetResult('terms','yes');";
            // Here each form field name is identical to its stored name, so the two lists are the
            // same.
            script = script + "SetResult('Result',UploadFile('http://www.yourfilelink.com/upload.php','attached', '" + s.Encode(file) + "', 'action,agree,terms', 'action,agree,terms'));";
            script = script + "Filter(TagMatch(GetResult('Result'),'<input type=\"text\" name=\"link\" size=\"50\" value=\"', '\"'),'0');";

            return s.Multiple(script);
        }
    }
}
