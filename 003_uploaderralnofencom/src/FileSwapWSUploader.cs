namespace uploader.ralnofen.com
{
    /// <summary>
    /// Fileswap upload, where the upload settings are read from a script block in the page.
    /// </summary>
    public class FileSwapWSUploader
    {
        public string[] Upload(string file)
        {
            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web', Download('http://www.fileswap.com/'));";
            script = script + "SetResult('UploadType','file');";
            script = script + "SetResult('TOS','1');";
            script = script + "SetResult('UploadUrl',TagMatch(GetResult('Web'),'upload_url: \"','\"'));";
            // FOLDERID is unquoted in the page, so the match ends at the next comma.
            script = script + "SetResult('FOLDERID',TagMatch(GetResult('Web'),'\"FOLDERID\" : ',','));";
            script = script + "SetResult('PostbackUrl',TagMatch(GetResult('Web'),'\"postback_url\" : \"','\"'));";
            script = script + "SetResult('UID',TagMatch(GetResult('Web'),'\"uid\" : \"','\"'));";
            script = script + "SetResult('UIDTYPE',TagMatch(GetResult('Web'),'\"uid_type\" : \"','\"'));";
            script = script + "SetResult('Result',UploadFile(GetResult('UploadUrl'),'myFile', '" + s.Encode(file) + "', 'FOLDERID,postback_url,uid,uid_type', 'FOLDERID,PostbackUrl,UID,UIDTYPE'));";
            // The reply starts with three characters before its Base64 body, which are dropped
            // before decoding.
            script = script + "SetResult('Result',Substring(GetResult('Result'),'3'));";
            script = script + "SetResult('Result',Base64Decode(GetResult('Result')));";
            // The link is the first href in the decoded reply.
            script = script + "SetResult('ShortUrl', TagMatch(GetResult('Result'),'<a href=\"', '\"'));";
            script = script + "Format('{0}',GetResult('ShortUrl'));";
            
            return s.Multiple(script);
        }
    }
}
