/*
 * Uploads one file by scripting a page fetch and scraping the upload form's action and many hidden
 * input values. It posts the file with those values plus a few constant fields, and then returns
 * the link text found between class="share link"> and </a>. Every scraped value is read from the
 * same downloaded page stored as Web, so the download must come first. The result array comes from
 * Multiple.
 */
namespace uploader.ralnofen.com
{
    public class SendSpaceWSUploader
    {
        public string[] Upload(string file)
        {
            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web', Download('http://www.sendspace.com'));";
            // The upload action is taken from the first tag after the multipart enctype marker.
            script = script + "SetResult('UploadUrl',TagMatchSingle(GetResult('Web'),'enctype=\"multipart/form-data\"','action=\"','\"'));";

            script = script + "SetResult('DragUrl',TagMatchSingle(GetResult('Web'),'id=\"DRAG_URL\"','value=\"','\"'));";
            script = script + "SetResult('ProgressUrl',TagMatchSingle(GetResult('Web'),'name=\"PROGRESS_URL\"','value=\"','\"'));";
            script = script + "SetResult('Probytes',TagMatchSingle(GetResult('Web'),'id=\"proBytes\"','value=\"','\"'));";
            script = script + "SetResult('MaxFileSize',TagMatchSingle(GetResult('Web'),'name=\"MAX_FILE_SIZE\"','value=\"','\"'));";
            script = script + "SetResult('UploadId',TagMatchSingle(GetResult('Web'),'name=\"UPLOAD_IDENTIFIER\"','value=\"','\"'));";
            script = script + "SetResult('DestDir',TagMatchSingle(GetResult('Web'),'name=\"DESTINATION_DIR\"','value=\"','\"'));";
            script = script + "SetResult('JSEnabled',TagMatchSingle(GetResult('Web'),'name=\"js_enabled\"','value=\"','\"'));";
            script = script + "SetResult('Signature',TagMatchSingle(GetResult('Web'),'name=\"signature\"','value=\"','\"'));";
            script = script + "SetResult('UploadFiles',TagMatchSingle(GetResult('Web'),'name=\"upload_files\"','value=\"','\"'));";
            script = script + "SetResult('Terms',TagMatchSingle(GetResult('Web'),'name=\"terms\"','value=\"','\"'));";
            
            // These constant values fill the form's file[], description[], recpemail_fcbkinput,
            // ownemail and recpemail fields, which are sent empty except for recpemail_fcbkinput.
            script = script + "SetResult('FILE','');";
            script = script + "SetResult('DESC','');";
            script = script + "SetResult('REC','recipient@email.com');";
            script = script + "SetResult('OWN','');";
            script = script + "SetResult('REC2','');";

            // The two comma lists each hold 13 names and are paired by position. For example, the
            // fifth form field js_enabled takes the fifth stored value JSEnabled, and the ninth,
            // file[], takes FILE. Adding or removing a field means editing both lists at the same
            // index, or every later field gets the wrong value.
            script = script + "SetResult('Result',UploadFile(GetResult('UploadUrl'),'upload_file[]', '" + s.Encode(file) + "', 'PROGRESS_URL,MAX_FILE_SIZE,UPLOAD_IDENTIFIER,DESTINATION_DIR,js_enabled,signature,upload_files,terms,file[],description[],recpemail_fcbkinput,ownemail,recpemail', 'ProgressUrl,MaxFileSize,UploadId,DestDir,JSEnabled,Signature,UploadFiles,Terms,FILE,DESC,REC,OWN,REC2'));";
            script = script + "SetResult('ShortUrl', TagMatch(GetResult('Result'),'class=\"share link\">', '</a>'));";
            // Format with '{0}' alone passes the scraped link through as it is.
            script = script + "Format('{0}',GetResult('ShortUrl'));";

            return s.Multiple(script);
        }
    }
}
