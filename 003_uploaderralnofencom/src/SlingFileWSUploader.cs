/*
 * Logs in to SlingFile and scrapes the home page for the verify URL, upload URL, ssd and user id
 * that its uploader needs. It then posts the file as a multipart form under a random 30-digit id.
 * After that it calls the verify URL with that id and takes the file link from the
 * upload-completed page, which is the script's final value.
 */
using System;
using System.IO;
using WebScrapper;


namespace uploader.ralnofen.com
{
    public class SlingFileWSUploader
    {
        /// <summary>
        /// Shared by the instance, so each Upload call draws a fresh id from the same generator.
        /// </summary>
        Random rnd = new Random();

        public string[] Upload(string userid, string password, string file)
        {
            var guid = "";
            
            // Appends 30 values from Next(0, 10), each a digit from 0 to 9. The id is always 30
            // characters, for example "0493…".
            for (var i = 0; i < 30; i++)
            {
                guid += rnd.Next(0, 10); 
            }

            var s = new Scrapper();

            // The same guid is added to the upload URL, fills both the uFileID and X-Progress-ID
            // form fields, and is added to the verify URL, so it links those requests together.
            var script = @"SetResult('Web',Download('http://slingfile.com'));" +
                    "SetResult('Web',Upload('http://slingfile.com/login', 'POST', 'f_user=" +
                    s.Encode(userid) + "&f_password=" + s.Encode(password) + "'));" +
                    "SetResult('Web',Download('http://slingfile.com'));" +
                    @"SetResult('verifyURL',TagMatch(GetResult('Web'),'verifyURL   : ''',''''));" +
                    @"SetResult('uploadURL',Format('{0}" + s.Encode(guid) + @"', " +
                    @"TagMatch(GetResult('Web'),'uploadURL   : ''','''')));" +
                    @"SetResult('ssd',TagMatch(GetResult('Web'),'ssd         : ''',''''));" +
                    @"SetResult('enc',TagMatch(GetResult('Web'),'encUserID   : ''',''''));" +
                    "SetResult('guid','" + s.Encode(guid) + "');" +
                    "SetResult('fn','" + s.Encode(Path.GetFileName(file)) + "');" +

                    "SetResult('Web2',UploadFile(GetResult('uploadURL'), 'file', '" + s.Encode(file) + "','name,ssd,uid,uFileID,X-Progress-ID', 'fn,ssd,enc,guid,guid'));" +
                    "SetResult('Web3',Download(Format('{0}{1}', GetResult('verifyURL'), GetResult('guid'))));" +
                    "SetResult('Web3',Download(Format('http://www.slingfile.com/upload-completed/{0}.html', GetResult('ssd'))));" +
                    @"TagMatch(GetResult('Web3'), 'URL:</b></td><td align=""left""><input size=""75"" readonly onclick=""this.select();"" value=""', '""');";

            return s.Multiple(script);
        }
    }
}
