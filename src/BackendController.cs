using System.Diagnostics;
using UnityEngine;

namespace Dollars
{
    /// <summary>Starts the tracking back end program and ends the one it started before, and on quit.</summary>
    public class BackendController : MonoBehaviour
    {
        public string program;
        Process backend;

        public void Startbackend(string key, string camID, string resoID, int port, string file)
        {
            backend?.Kill();
            // The back end ends when its standard input closes, so it does not outlive this program.
            var info = new ProcessStartInfo(program) { RedirectStandardInput = true };
            foreach (var argument in new[] { key, camID, resoID, port.ToString(), file })
                info.ArgumentList.Add(argument);
            backend = Process.Start(info);
        }

        void OnApplicationQuit() => backend?.Kill();
    }
}
