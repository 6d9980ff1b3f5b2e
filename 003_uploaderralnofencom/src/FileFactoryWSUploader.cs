namespace uploader.ralnofen.com
{
    /// <summary>
    /// Signs in, then posts the file to a fixed upload endpoint.
    /// </summary>
    public class FileFactoryWSUploader
    {
        public FileFactoryWSUploader()
        {
        }
        public string[] Upload(string userid, string password, string file)
        {
            WebScrapper.Scrapper s = new WebScrapper.Scrapper();
            string script = "SetResult('Web',Upload('https://www.filefactory.com', 'POST', 'email=" + s.Encode(userid) + "&password=" + s.Encode(password) + "'));";
            script = script + "SetResult('redirect','1'));";
            // Sends redirect=1 alongside the file.
            script = script + "SetResult('Web2',UploadFile('http://upload.filefactory.com/upload.php', 'uploadFile', '" + s.Encode(file) + "','redirect', 'redirect'));";
            // The link comes from the data-link attribute of the article with class uploadLink.
            script = script + "TagMatch(GetResult('Web2'), '<article class=\"uploadLink\" data-link=\"', '\"');";
            
            return s.Multiple(script);

        }
    }
}
