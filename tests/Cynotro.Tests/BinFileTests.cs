/*
 * Checks how BinFile splits a firmware image into 48-byte packets and reads its header, using
 * images that WriteImage builds in the temp folder with the date, time and chip text stored
 * bit-inverted at fixed offsets. The theory covers both image types, whose headers sit 0x10000
 * apart. The facts cover a path that is not .bin and a chip text of too few fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LibCynotro;
using Xunit;

namespace Cynotro.Tests
{
    public class BinFileTests
    {
        /// <summary>
        /// Writes an image whose header text is stored inverted at the offsets the type uses.
        /// </summary>
        public static string WriteImage(string type, int length, string chip, string name = "fw.bin")
        {
            // Each byte holds the low eight bits of its index, so a packet's first byte shows
            // where it begins: packet 1 starts at offset 48 and holds 48.
            byte[] image = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
            // led headers sit 0x10000 further in, so a led image must reach past 0x1FE44 to hold
            // the whole chip field.
            int offset = type == "led" ? 0x10000 : 0;
            void put(int at, string text, int size)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text.PadRight(size, '\0'));
                // Padding zeros are inverted too, so unused header bytes are stored as 0xFF.
                for (int i = 0; i < size; i++) image[offset + at + i] = (byte)~bytes[i];
            }
            put(0xFE00, "Mar 05 2026", 11);
            put(0xFE0C, "13:45:10", 8);
            put(0xFE1C, chip, 40);
            // The given name, extension included, stays at the end of the path, since
            // NonBinPathIsNotRead depends on the extension.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-" + name);
            File.WriteAllBytes(path, image);
            return path;
        }

        [Theory]
        [InlineData("port", 0xFE60)]
        [InlineData("led", 0x1FE70)]
        public void ReadsPacketsAndInvertedHeader(string type, int length)
        {
            var file = new BinFile(type, WriteImage(type, length, "C1,B2,T3,Cynotro,FanHub,2.1.0,"));

            // 0xFE60 is 65120 bytes: 1357 packets, the last of 32. 0x1FE70 is 130672 bytes: 2723
            // packets, the last of 16. Neither length is a multiple of 48, which the remainder
            // check below needs.
            Assert.Equal((length + 47) / 48, file.BinArray.Count);
            Assert.All(file.BinArray.Take(file.BinArray.Count - 1), p => Assert.Equal(48, p.Length));
            Assert.Equal(length % 48, file.BinArray.Last().Length);
            Assert.Equal((byte)48, file.BinArray[1][0]);
            Assert.Equal(new DateTime(2026, 3, 5, 13, 45, 10), file.Info.Time);
            Assert.Equal(new[] { "C1", "B2", "T3", "Cynotro", "FanHub", "2.1.0" },
                new[] { file.Info.ChipCode, file.Info.BootCode, file.Info.ChipType, file.Info.Company, file.Info.Product, file.Info.Version });
        }

        [Fact]
        public void NonBinPathIsNotRead()
        {
            // Same image as the port case, only named .hex, so nothing is read and the header
            // stays unset.
            var file = new BinFile("port", WriteImage("port", 0xFE60, "C1,B2,T3,Cynotro,FanHub,2.1.0,", "fw.hex"));

            Assert.Empty(file.BinArray);
            Assert.Null(file.Info.Version);
        }

        [Fact]
        public void HeaderOfFewerThanSixFieldsLeavesChipFieldsEmpty()
        {
            // Four comma fields instead of six: packets are still read, but the chip fields stay
            // null.
            var file = new BinFile("port", WriteImage("port", 0xFE60, "C1,B2,T3,Cynotro"));

            Assert.NotEmpty(file.BinArray);
            Assert.Null(file.Info.ChipCode);
            Assert.Null(file.Info.Product);
        }
    }
}
