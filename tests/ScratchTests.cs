using System.IO;
using Xunit;
namespace CyriBex.Tests
{
    public class ScratchTests
    {
        class Sign : TextReceiver { public string Text = "Hi"; public string GetText() => Text; public void SetText(string t) => Text = t; }
        [Fact]
        public void Dump()
        {
            Play.World();
            var sign = new Sign();
            TextInput.instance.RequestText(sign, "Sign text", 10);
            Play.Frames(2);
            File.WriteAllText("/tmp/tm/prompt.txt", Play.Screen());
        }
    }
}
