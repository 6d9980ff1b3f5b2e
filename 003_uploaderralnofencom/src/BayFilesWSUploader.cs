/*
 * Logs in to BayFiles and uploads one file by building a script that a Scrapper runs, returning
 * the string array that Multiple gives back. The script logs in through the API, reads the session
 * cookie, asks for an upload URL, sends the file there and takes the download URL from the reply.
 */
using WebScrapper;

namespace uploader.ralnofen.com
{
    public class BayFilesWSUploader
    {
        public string[] Upload(string userid, string password, string file)
        {
            var s = new Scrapper();

            // Each SetResult stores a named value that later GetResult calls read, so the steps
            // must stay in this order. The last expression has no SetResult, and it yields the
            // script's final value.
            var script = @"SetResult('Web',Download('http://www.bayfiles.com/'));" +
                @"SetResult('Web2',Download('http://api.bayfiles.com/v1/account/login/" + s.Encode(userid) + "/" + s.Encode(password) + "'));" +
                @"SetResult('Web3',Download('http://bayfiles.com/account/files'));" +
                @"SetResult('SessionRaw',GetCookieHeader('http://www.bayfiles.com'));" +
                @"SetResult('Session', Filter(Split(GetResult('SessionRaw'), '='), '1'));" +
                @"SetResult('Web4',Download(Format('http://api.bayfiles.com/v1/file/uploadUrl?session={0}', GetResult('Session'))));" +
                @"SetResult('UploadUrl',Replace(TagMatch(GetResult('Web4'), '""uploadUrl"":""', '""'), '\', ''));" +
                @"Replace(TagMatch(UploadFileNameless(GetResult('UploadUrl'), '" + s.Encode(file) + @"'), '""downloadUrl"":""', '""'), '\', '');";

            return s.Multiple(script);
        }
    }
}
