/*
 * Passes nested call-expression strings to a Scrapper, printing the strings returned by Single and
 * discarding what Multiple returns, then waits for input.
 */
using System;
using System.Linq;
using WebScrapper;

namespace WebScrapper.Test
{
    class Program
    {
        static void Main(string[] args)
        {
            string src = @"DownloadFile('http://downloads.example/Content/TOOLKIT/Toolkit.zip', 'D:\')";
            Scrapper scrap = new Scrapper();
                        scrap.Single(src);
                        src = scrap.Single(src);
			
                        Console.WriteLine(src);

			

			// The pattern with named groups Protocol and Domain is embedded inside the expression
			// string given to Multiple.
			scrap.Multiple(@"RegexMultiple(Download('http://www.google.com'), '(?<Protocol>\w+):\/\/(?<Domain>[\w@][\w.:@]+)\/?[\w\.?=%&=\-@/$,]*'));");

			src = @"TagMatch(Upload('http://forum.example/login', 'POST', 'username=YOUR_USERNAME&password=YOUR_PASSWORD', ''), '<div style=""padding-top: 2px; font-size: 12px;"">', '</div>')";

			src = scrap.Single(src);

			Console.WriteLine(src);

			// Keeps the console window open until Enter is pressed.
			Console.ReadLine();
        }
    }
}
