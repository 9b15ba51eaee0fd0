// Stand-in for the Latitude service, which can't be had: an HTTP server on 127.0.0.1 at the port its
// caller picks. It keeps each account's password (the first report sets it; another one is refused
// with 403) and last position. A report is a form post (user, password, and latitude and longitude
// when the position changes); the answer is "name\tlatitude\tlongitude" for the account, then a line
// for every other account with a position: the friend list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace LatitudeService
{
    public class LatitudeServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string[]> accounts = new Dictionary<string, string[]>();

        public LatitudeServer(int port)
        {
            Address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Address);
            listener.Start();
            Task.Run(Serve);
        }

        public string Address { get; private set; }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            string user = form["user"], answer = null;
            lock (accounts)
            {
                string[] account; // password, latitude, longitude
                if (!accounts.TryGetValue(user, out account))
                    accounts[user] = account = new[] { form["password"], null, null };
                if (account[0] == form["password"])
                {
                    if (form["latitude"] != null)
                    {
                        account[1] = form["latitude"];
                        account[2] = form["longitude"];
                    }
                    IEnumerable<string> friends = accounts.Keys.Where(name => name != user && accounts[name][1] != null);
                    answer = string.Join("\n", new[] { user }.Concat(friends).Select(name => name + "\t" + accounts[name][1] + "\t" + accounts[name][2]));
                }
            }
            if (answer == null)
                context.Response.StatusCode = 403;
            else
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
