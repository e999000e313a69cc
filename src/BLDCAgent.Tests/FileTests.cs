/*
 * Checks, over the socket, the files the agent writes in its working folder. A configuration
 * message replaces Download.ini with the text it carries. A firmware message stores its data in a
 * fixed firmware folder and names the file in Download.ini. Each test gets its own agent, so the
 * folder starts empty.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BLDCAgent.Tests
{
    public class FileTests
    {
        [Fact]
        public void ConfigurationReplacesDownloadIni()
        {
            using (Agent agent = new Agent())
            {
                // The reply repeats the first three header bytes, with the last byte changed from
                // 01 to 02.
                byte[] header = { 0xB0, 0xFE, 0xF1, 0x01 };
                Assert.Equal(new byte[] { 4, 0, 0, 0, 0xB0, 0xFE, 0xF1, 0x02 }, agent.Send(header.Concat(Encoding.UTF8.GetBytes("[Download]\nPort=COM3\n")).ToArray()));
                // This second text replaces the first rather than adding to it; the µ checks that
                // UTF-8 survives.
                agent.Send(header.Concat(Encoding.UTF8.GetBytes("Port=COM4 \u00b5\n")).ToArray());
                // Only 13 of the 100 declared bytes arrive, so no reply comes, and the final
                // assert shows the file still holds the previous text.
                Assert.Empty(agent.Send(100, header.Concat(Encoding.UTF8.GetBytes("Port=COM5")).ToArray()));

                Assert.Equal("Port=COM4 \u00b5\n", File.ReadAllText(Path.Combine(agent.Folder, "Download.ini")));
            }
        }

        [Fact]
        public void FirmwareIsWrittenAndNamedInDownloadIni()
        {
            using (Agent agent = new Agent())
            {
                // The name field is a fixed 50 bytes, zero-padded after the name; the file data
                // follows it.
                byte[] name = new byte[50];
                Encoding.ASCII.GetBytes("motor.hex").CopyTo(name, 0);
                byte[] data = { 0x3A, 0x10, 0x00, 0xFF };
                byte[] message = new byte[] { 0xB0, 0xFE, 0xDC, 0x01 }.Concat(name).Concat(data).ToArray();

                // The first send happens before the target folder exists and gets 05 as its last
                // byte; after the folder is created, the same message gets 04.
                Assert.Equal(new byte[] { 4, 0, 0, 0, 0xB0, 0xFE, 0xDC, 0x05 }, agent.Send(message));

                string folder = Path.Combine(agent.Folder, "Essys_firmware", "Download", "firmware", "firmware");
                Directory.CreateDirectory(folder);
                Assert.Equal(new byte[] { 4, 0, 0, 0, 0xB0, 0xFE, 0xDC, 0x04 }, agent.Send(message));

                Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "motor.hex")));
                // The whole of Download.ini becomes one FileName line, with the name quoted and
                // its padding dropped.
                Assert.Equal("FileName=\"motor.hex\"\n", File.ReadAllText(Path.Combine(agent.Folder, "Download.ini")));
            }
        }
    }
}
