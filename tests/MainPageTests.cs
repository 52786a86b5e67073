using System.IO;
using System.Linq;
using PhoneStandIn;
using Xunit;

namespace MyBoy.Tests
{
    public class StartTests : PhoneTest
    {
        [Fact]
        public void StartsOnMainPageListingLocalGamesAndTheBundledOneSortedByName()
        {
            Write(Local, "rom/zelda.gba", Rom());
            Write(Local, "rom/Advance Wars.gba", Rom());
            Write(Local, "rom/notes.txt", new byte[] { 1 });

            Launch();

            Assert.IsType<MainPage>(Phone.Page);
            Assert.Equal(new[] { "Advance Wars.gba", "anguna.gba", "zelda.gba" }, Phone.Items("romListSelector"));
            Assert.DoesNotContain(Phone.Messages, m => m.StartsWith("No imported games"));
        }

        [Fact]
        public void WithNoGamesOfTheUsersOwnTheHintShows()
        {
            Launch();

            Assert.Equal(new[] { "anguna.gba" }, Phone.Items("romListSelector"));
            Assert.Contains(Phone.Messages, m => m.StartsWith("No imported games: "));
        }
    }
}
