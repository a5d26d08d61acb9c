// Stand-in for KeyAuth, the licence server's client. There is no licence server here: this class
// contacts nothing and refuses every key (response.success stays false).
using System.Collections.Generic;
using System.Threading.Tasks;

namespace KeyAuth
{
    public class api
    {
        public class Response
        {
            public bool success;
            public string message;
        }

        public class Subscription
        {
            public string subscription;
            public string expiry;
        }

        public class UserData
        {
            public List<Subscription> subscriptions = new List<Subscription>();
            public string createdate;
            public string hwid;
            public string ip;
        }

        public Response response = new Response();
        public UserData user_data = new UserData();

        /// <summary>
        /// All four arguments are ignored here. The KeyAuth client keeps them for its server
        /// requests.
        /// </summary>
        public api(string name, string ownerid, string version, string path)
        {
        }

        public Task init()
        {
            return Refuse();
        }

        public Task license(string key, string code)
        {
            return Refuse();
        }

        private Task Refuse()
        {
            response = new Response { success = false, message = "KeyAuth stand-in: no licence server here, every key is refused." };
            return Task.CompletedTask;
        }
    }
}
