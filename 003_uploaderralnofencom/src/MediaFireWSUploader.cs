/*
 * Logs in to MediaFire by posting the credentials as form data, then reads the uploader
 * configuration to get the user, ukey and MFULConfig values that the upload needs. The file is
 * sent to an upload URL built from those values. The key in that reply is used to poll the upload,
 * and the quickkey from the poll reply is put into a file link, which is the script's final value.
 */
using WebScrapper;

namespace uploader.ralnofen.com
{
    public class MediaFireWSUploader
    {
        public string[] Upload(string userid, string password, string file)
        {
            var s = new Scrapper();

            // The caller's values reach the script only by being spliced into quoted literals, so
            // userid, password and file pass through Scrapper.Encode before they are joined in.
            var script = @"SetResult('Web',Download('http://www.mediafire.com/'));" +
                    "SetResult('Web2',Upload('http://www.mediafire.com/dynamic/login.php','POST','login_email=" +
                    s.Encode(userid) + "&login_pass=" + s.Encode(password) + "&login_remember=on'));" +
                    "SetResult('Web3',Download('http://www.mediafire.com/myfiles.php'));" +
                    @"SetResult('Reg', RegexSingle(GetResult('Web3'),'[0-9a-fA-F]{144}'));" +
                    "SetResult('Web4',Download('http://www.mediafire.com/basicapi/uploaderconfiguration.php?'));" +
                    @"SetResult('User', TagMatch(GetResult('Web4'), '<user>', '</user>'));" +
                    @"SetResult('UKey', TagMatch(GetResult('Web4'), '<ukey>', '</ukey>'));" +
                    @"SetResult('USession', TagMatch(GetResult('Web4'), '<upload_session>', '</upload_session>'));" +
                    @"SetResult('TrackKey', TagMatch(GetResult('Web4'), '<trackkey>', '</trackkey>'));" +
                    @"SetResult('MFUL', TagMatch(GetResult('Web4'), '<MFULConfig>', '</MFULConfig>'));" +
                    @"SetResult('TYPE', 'basic');" +
                    @"SetResult('FILENUM', '0');" +
                    @"SetResult('UPLOADER', '0');" +
                    @"SetResult('Web5', UploadFileNameless(Format('http://www.mediafire.com/douploadtoapi?" +
                    @"type={0}&ukey={1}&user={2}&filenum={3}&uploader={4}&MFULConfig={5}',GetResult('TYPE')," +
                    @"GetResult('UKey'),GetResult('User'),GetResult('FILENUM'),GetResult('UPLOADER')," +
                    @"GetResult('MFUL')), '" + s.Encode(file) + @"'));" +
                    @"SetResult('Web6', TagMatch(GetResult('Web5'), '<key>', '</key>'));" +
                    @"SetResult('Web7', Download(Format('http://www.mediafire.com/basicapi/pollupload.php?key={0}" +
                    @"&MFULConfig={1}', GetResult('Web6'), GetResult('MFUL'))));" +
                    @"Format('http://www.mediafire.com/?{0}', TagMatch(GetResult('Web7'), '<quickkey>', " +
                    @"'</quickkey>'));";

            // TYPE, FILENUM and UPLOADER are fixed literals ('basic', '0', '0') sent in the upload
            // query string next to the configuration values. The poll then reuses MFUL together
            // with the key taken from the upload reply.
            return s.Multiple(script);
        }
    }
}
