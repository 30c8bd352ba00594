using System;
using System.IO;
using Terraform.Example;
using Xunit;

// Harmony patches and the game's singletons are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Terraform.Tests
{
    // The example's world for a test, with the plug-in's console lines and the player's messages captured.
    public sealed class TestWorld : IDisposable
    {
        public readonly ExampleWorld World;
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// The original Console.Out is kept so Dispose can restore it.
        /// </summary>
        private readonly TextWriter _console = Console.Out;

        public TestWorld(bool debug = true, string folder = null)
        {
            // Redirected before the world is built so the load lines land in Log.
            Console.SetOut(_log);
            World = new ExampleWorld(folder ?? Path.Combine(Path.GetTempPath(), "terraform-test-" + Guid.NewGuid().ToString("N")), _log, debug);
        }

        public string Log => _log.ToString();

        public void Run(params string[] lines)
        {
            foreach (string line in lines) World.Execute(line);
        }

        public void Dispose()
        {
            World.Dispose();
            Console.SetOut(_console);
            // Deleting the folder is best effort; a leftover temp folder does not fail the test.
            try { Directory.Delete(World.SaveFolder, true); } catch (IOException) { }
        }
    }
}
