using System.IO;
using SpawnWard;
using Xunit;

namespace SpawnWard.Tests
{
    /// <summary>One boot of the game with the plug-in, as the example does it, shared by every test.</summary>
    public sealed class Boot
    {
        public Boot()
        {
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            System.Console.SetOut(Output);
            Game.Boot(typeof(SpawnWardPlugin).Assembly);
            Log = Said();
        }

        public StringWriter Output { get; } = new StringWriter();
        public string Log { get; }

        /// <summary>What was printed since the last call.</summary>
        public string Said()
        {
            string text = Output.ToString();
            Output.GetStringBuilder().Clear();
            return text;
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Boot>
    {
    }
}
