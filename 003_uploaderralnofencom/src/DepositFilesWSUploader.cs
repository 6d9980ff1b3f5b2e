/*
 * Uploads one file by scripting a page fetch, scraping the upload form's action plus its
 * UPLOAD_IDENTIFIER and MAX_FILE_SIZE values, posting the file, and cutting the text that follows
 * 'parent.ud_download_url = ' out of the reply.
 */
namespace uploader.ralnofen.com
{
    public class DepositFilesWSUploader
    {

        public DepositFilesWSUploader()
        {
        }
        public string[] Upload(string file)
        {
            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web', Download('http://depositfiles.com'));";
            script = script + "SetResult('Go','1');";
            script = script + "SetResult('Agree','1');";
            script = script + "SetResult('UploadUrl',TagMatchSingle(GetResult('Web'),'\"upload_form\"','action=\"', '\"'));";
            script = script + "SetResult('Identifier',TagMatchSingle(GetResult('Web'),'name=\"UPLOAD_IDENTIFIER\"','value=\"', '\"'));";
            script = script + "SetResult('MaxFileSize',TagMatchSingle(GetResult('Web'),'name=\"MAX_FILE_SIZE\"','value=\"', '\"'));";
            // Field names and stored-value names are paired by position, so MAX_FILE_SIZE takes
            // MaxFileSize and go takes Go; both lists need the same count and order.
            script = script + "SetResult('Result',UploadFile(GetResult('UploadUrl'),'files', '" + s.Encode(file) + "', 'MAX_FILE_SIZE,UPLOAD_IDENTIFIER,go,agree', 'MaxFileSize,Identifier,Go,Agree'));";
            script = script + "TagMatch(GetResult('Result'),'parent.ud_download_url = ''', '''');";

            return s.Multiple(script);
        }
    }
}
