using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Pull.Tests {
    /// <summary>
    /// Debian's nginx on 127.0.0.1 with a config, root, pid and logs in a temp folder of its own.
    /// Names that begin with "slow" are sent at 100 kB a second.
    /// </summary>
    public sealed class NginxFixture : IDisposable {
        readonly string folder = Path.Combine(Path.GetTempPath(), "pull-nginx-" + Guid.NewGuid().ToString("N"));
        readonly int port;

        public NginxFixture() {
            Directory.CreateDirectory(Path.Combine(this.folder, "www"));
            Directory.CreateDirectory(Path.Combine(this.folder, "out"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Path.Combine(this.folder, "nginx.conf"), string.Format(
                "pid {0}/nginx.pid;\nerror_log {0}/error.log;\nevents {{}}\nhttp {{\n" +
                "    access_log {0}/access.log;\n" +
                "    server {{\n        listen 127.0.0.1:{1};\n        root {0}/www;\n" +
                "        location /slow {{ limit_rate 100k; }}\n    }}\n}}\n", this.folder, this.port));
            this.Nginx();
            for(var i = 0; i < 100 && !File.Exists(Path.Combine(this.folder, "nginx.pid")); i++) {
                Thread.Sleep(50);
            }
        }

        /// <summary>Runs nginx on this fixture's config with the given extra arguments.</summary>
        void Nginx(string args = "") {
            var start = new ProcessStartInfo("nginx", string.Format("-p {0} -c {0}/nginx.conf -e {0}/error.log {1}", this.folder, args)) {
                UseShellExecute = false
            };
            using(var nginx = Process.Start(start)) {
                nginx.WaitForExit();
            }
        }

        /// <summary>Serves random bytes under the given name, and returns them.</summary>
        public byte[] Serve(string name, int length) {
            var bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(this.folder, "www", name), bytes);
            return bytes;
        }

        public string Url(string name) {
            return string.Format("http://127.0.0.1:{0}/{1}", this.port, name);
        }

        /// <summary>A path in the output folder where nothing lies yet.</summary>
        public string NewFile(string name) {
            return Path.Combine(this.folder, "out", Guid.NewGuid().ToString("N") + "-" + name);
        }

        public void Dispose() {
            this.Nginx("-s stop");
        }
    }

    [CollectionDefinition("nginx")]
    public class NginxCollection : ICollectionFixture<NginxFixture> {
    }
}
