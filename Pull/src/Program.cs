/*
 * Command-line entry point: args[0] of "register" (with the executable path in args[1]) or
 * "unregister" applies that action to every listed protocol; any other command does nothing.
 */
using Pull.Classes;
using Pull.Properties;

namespace Pull {
    class Program {
        static string[] protocols = { "pcast", "feed", "itpc", "podcast", "zune" };

        static void Main(string[] args) {
            var command = args[0];
            switch(command) {
                case "register":
                    var pullExecutable = args[1];
                    protocols.ForEach((protocol) => ProtocolHandler.Register(pullExecutable, protocol));
                    break;
                case "unregister":
                    protocols.ForEach((protocol) => ProtocolHandler.Unregister(protocol));
                    break;
            }
        }
    }
}
