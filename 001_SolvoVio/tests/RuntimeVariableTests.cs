/*
 * Tests the runtime-variable clients. TalsaliaVipClient's symbol-table parser is checked on
 * literal text. That client over HTTP and TalsaliaAdsClient over HTTPS are then run against
 * StandIn.Host, reading and writing values either by path or by numeric handle.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Welsarel.Studio.Axes;
using Xunit;

namespace SolvoVio.Tests
{
    /// <summary>TalsaliaVipClient and TalsaliaAdsClient against the controller stand-in.</summary>
    public class RuntimeVariableTests
    {
        [Fact]
        public void ParseSymbolTableKeepsCommentsDropsColonPathsAndOrdersIndicesByNumber()
        {
            string comment;
            // Lines starting "# " or a bare "#" are kept as the comment, joined with
            // Environment.NewLine. Lines starting "##" and paths containing ':' are dropped, and a
            // trailing "-" handle becomes -1.
            var table = new TalsaliaVipClient().ParseSymbolTable(
                "# first\n#\n## dropped\nA.x[10] INT - 2 3\nA.x[2] INT - 2 2\nB:A.z INT - 2 9\n# second\nA.x[1] INT - 2 1\nA.y DINT - 4 -\n", out comment);

            Assert.Equal("# first" + Environment.NewLine + "#" + Environment.NewLine + "# second", comment);
            // Indices sort by number, so x[2] comes before x[10] whatever their order in the text.
            Assert.Equal(new[] { "A.x[1]", "A.x[2]", "A.x[10]", "A.y" }, table.Select(s => s.Path));
            Assert.Equal(-1, table.Single(s => s.Path == "A.y").Handle);
        }

        [Fact]
        public async Task VersionZeroClientReadsTablesHandlesAndVariablesOverHttp()
        {
            TalsaliaVipClient client = new TalsaliaVipClient();
            client.Connect(StandIn.Host);

            var symbols = await client.GetSymbolTable();
            Assert.Contains(symbols, s => s.Path == "Main.counter" && s.Type == "DINT" && s.Handle == 1);
            Assert.DoesNotContain(symbols, s => s.Path.Contains(':'));
            Assert.Equal(new[] { "Main.table[1]", "Main.table[2]", "Main.table[10]" }, symbols.Where(s => s.Path.StartsWith("Main.table")).Select(s => s.Path));
            Assert.StartsWith("# Runtime variables", client.SymbolTableComment);

            var located = await client.GetAtvarsTable();
            var motor = located.Single(s => s.Path == "%QD4");
            Assert.Equal(("DINT", "4", 20), (motor.Type, motor.Size, motor.Handle));
            Assert.Equal(new[] { "%IX0.1" }, (await client.GetAtvarsTable("I")).Select(s => s.Path));

            Assert.Equal(1, await client.GetHandle("Main.counter"));
            // Handle 1 and the path Main.counter name the same variable, so a value written by
            // handle is read back by path.
            Assert.True(await client.Write(1, BitConverter.GetBytes(1234)) >= 0);
            Assert.Equal(1234, BitConverter.ToInt32(await client.Read("Main.counter"), 0));
            Assert.True(await client.Write("Main.speed", BitConverter.GetBytes(2.5f)) >= 0);
            Assert.Equal(2.5f, BitConverter.ToSingle(await client.Read(2), 0));
        }

        [Fact]
        public async Task AdsClientConnectsOverHttpsAndReconnectsOnlyForANewHostOrPassword()
        {
            TalsaliaAdsClient ads = new TalsaliaAdsClient();
            ads.Connect(StandIn.Host, StandIn.Account, StandIn.Password);
            Assert.True(await ads.Write("Main.table[2]", BitConverter.GetBytes((short)7)) >= 0);
            Assert.Equal(7, BitConverter.ToInt16(await ads.Read(6), 0));
            Assert.Contains(await ads.GetSymbolTable(), s => s.Path == "Main.name");

            // A new account alone keeps the connection; a new password makes a new one.
            ads.Connect(StandIn.Host, "someone-else", StandIn.Password);
            Assert.Equal(6, await ads.GetHandle("Main.table[2]"));
            ads.Connect(StandIn.Host, StandIn.Account, "wrong");
            await Assert.ThrowsAsync<HttpRequestException>(() => ads.Read(6));
            ads.Connect("127.0.0.1", StandIn.Account, StandIn.Password);
            Assert.Equal(7, BitConverter.ToInt16(await ads.Read("Main.table[2]"), 0));
        }
    }
}
