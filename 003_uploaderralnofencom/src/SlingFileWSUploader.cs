using System;
using System.IO;
using WebScrapper;


namespace uploader.ralnofen.com
{
    public class SlingFileWSUploader
    {
        Random rnd = new Random();

        public string[] Upload(string userid, string password, string file)
        {
            var ssk = "";
            
            for (var i = 0; i < 30; i++)
            {
                ssk += rnd.Next(0, 10); 
            }

            var m = new Scrapper();

            var y = @"SetResult('Web',Download('http://slingfile.com'));" +
                    "SetResult('Web',Upload('http://slingfile.com/login', 'POST', 'f_user=" +
                    m.Encode(userid) + "&f_password=" + m.Encode(password) + "'));" +
                    "SetResult('Web',Download('http://slingfile.com'));" +
                    @"SetResult('verifyURL',TagMatch(GetResult('Web'),'verifyURL   : ''',''''));" +
                    @"SetResult('uploadURL',Format('{0}" + m.Encode(ssk) + @"', " +
                    @"TagMatch(GetResult('Web'),'uploadURL   : ''','''')));" +
                    @"SetResult('ssd',TagMatch(GetResult('Web'),'ssd         : ''',''''));" +
                    @"SetResult('enc',TagMatch(GetResult('Web'),'encUserID   : ''',''''));" +
                    "SetResult('guid','" + m.Encode(ssk) + "');" +
                    "SetResult('fn','" + m.Encode(Path.GetFileName(file)) + "');" +

                    "SetResult('Web2',UploadFile(GetResult('uploadURL'), 'file', '" + m.Encode(file) + "','name,ssd,uid,uFileID,X-Progress-ID', 'fn,ssd,enc,guid,guid'));" +
                    "SetResult('Web3',Download(Format('{0}{1}', GetResult('verifyURL'), GetResult('guid'))));" +
                    "SetResult('Web3',Download(Format('http://www.slingfile.com/upload-completed/{0}.html', GetResult('ssd'))));" +
                    @"TagMatch(GetResult('Web3'), 'URL:</b></td><td align=""left""><input size=""75"" readonly onclick=""this.select();"" value=""', '""');";

            return m.Multiple(y);
        }
    }
}
