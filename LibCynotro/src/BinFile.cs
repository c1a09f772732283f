/*
 * Loads a firmware image from disk, splits it into 48-byte packets and reads version details
 * stored as bitwise-inverted bytes at fixed offsets. The constructor stores the type and path,
 * creates Info and BinArray, then calls initBinData. initBinData checks the extension, calls
 * getBinData to read the whole file and fill Info, and slices the returned bytes into BinArray.
 * The type string only decides where the header fields sit. Read or parse failures throw out of
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LibCynotro
{
    public class BinFile
    {
        /// <summary>
        /// Compared with "led" in getBinData to choose the header offsets; any other value uses the
        /// lower set.
        /// </summary>
        private string Type { get; set; }
        private string Path { get; set; }

        public FirmwareInfo Info { get; private set; }
        public List<byte[]> BinArray { get; private set; }

        public BinFile(string type, string path)
        {
            this.Type = type;
            this.Path = path;
            this.Info = new FirmwareInfo(1);
            this.BinArray = new List<byte[]>();
            // Info and BinArray must exist before this call, because getBinData writes into Info
            // and the slicing loop appends to BinArray.
            this.initBinData();
        }

        private void initBinData()
        {
            var suffix = ".bin";
            // Only a lowercase or fully uppercase .bin suffix is accepted; a name like x.Bin takes
            // the else branch, leaving BinArray empty and Info at its defaults.
            if (this.Path.EndsWith(suffix) || this.Path.EndsWith(suffix.ToUpper()))
            {
                var binArray = this.getBinData();
                if (binArray != null)
                {
                    int length = binArray.Length;
                    if (length > 0)
                    {
                        int packetSize = 48;
                        // Ceiling division: a 100-byte file gives 100/48 = 2 with remainder 4, so
                        // 3 packets of 48, 48 and 4 bytes; a 96-byte file gives exactly 2 full
                        // packets.
                        int packetCount = length / packetSize;
                        int remainder = length % packetSize;
                        if(remainder > 0)
                        {
                            packetCount++;
                        }
                        System.Console.WriteLine(string.Format("数据总共有{0}包", packetCount));
                        for (int i = 0; i < packetCount; i++)
                        {
                            byte[] data = null;
                            // Only the last packet can be short, and only when the length is not a
                            // multiple of 48.
                            if (i == packetCount - 1 && remainder > 0)
                            {
                                data = new byte[remainder];
                                Array.Copy(binArray, i * packetSize, data, 0, remainder);
                            } else
                            {
                                data = new byte[packetSize];
                                Array.Copy(binArray, i * packetSize, data, 0, packetSize);
                            }
                            this.BinArray.Add(data);
                        }
                        System.Console.WriteLine(string.Format("数据总共有{0}包", this.BinArray.Count));
                    }
                }
            }
            else
            {
                System.Console.WriteLine("文件格式有误");
            }
        }

        private byte[] getBinData()
        {
            using (FileStream fileStream = new FileStream(this.Path, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader binaryReader = new BinaryReader(fileStream))
                {
                    byte[] binData = binaryReader.ReadBytes((int)fileStream.Length);
                    
                    // Offsets of the inverted date, time and chip fields; the led type moves each
                    // one up by 0x10000.
                    int datePosition = 0xFE00;
                    int timePosition = 0xFE0C;
                    int chipPosition = 0xFE1C;
                    if (Type == "led")
                    {
                        datePosition = 0x1FE00;
                        timePosition = 0x1FE0C;
                        chipPosition = 0x1FE1C;
                    }

                    // Files no longer than these offsets skip this block, leaving Info.Time at
                    // DateTime's default value.
                    if (binData.Length > datePosition && binData.Length > timePosition)
                    {
                        //编译时间
                        var dateBytes = new byte[11];
                        Array.Copy(binData, datePosition, dateBytes, 0, 11);
                        for (int i = 0; i < dateBytes.Length; i++)
                        {
                            // Each stored byte is the bitwise complement of the text byte, so ~
                            // restores it; 0xFF becomes 0x00.
                            dateBytes[i] = (byte)~dateBytes[i];
                        }
                        var timeBytes = new byte[8];
                        Array.Copy(binData, timePosition, timeBytes, 0, 8);
                        for (int i = 0; i < timeBytes.Length; i++)
                        {
                            timeBytes[i] = (byte)~timeBytes[i];
                        }
                        // Erased header bytes invert to NULs, which count as empty text.
                        string date = Encoding.Default.GetString(dateBytes).Trim('\0');
                        string time = Encoding.Default.GetString(timeBytes).Trim('\0');

                        if (!string.IsNullOrEmpty(date) && !string.IsNullOrEmpty(time))
                        {
                            // DateTime.Parse uses the current culture and throws FormatException
                            // if the joined text is not a recognisable date and time.
                            Info.Time = DateTime.Parse(date + " " + time);
                        }
                    }

                    if (binData.Length > chipPosition)
                    {
                        var chipByte = new byte[40];
                        Array.Copy(binData, chipPosition, chipByte, 0, 40);
                        for (int i = 0; i < chipByte.Length; i++)
                        {
                            // Same complement decoding as the date and time; erased bytes become
                            // NUL characters, which are not trimmed here.
                            chipByte[i] = (byte)~chipByte[i];
                        }
                        string chipText = Encoding.Default.GetString(chipByte);
                        if (!string.IsNullOrEmpty(chipText))
                        {
                            // Fields are read in the order chip code, boot code, chip type,
                            // company, product, version; fewer than six fields leave all six
                            // properties null, and extra fields are ignored.
                            var arr = chipText.Split(new char[] { ',' });
                            if (arr.Length >= 6)
                            {
                                Info.ChipCode = arr[0];
                                Info.BootCode = arr[1];
                                Info.ChipType = arr[2];
                                Info.Company = arr[3];
                                Info.Product = arr[4];
                                Info.Version = arr[5];
                            }
                        }
                    }

                    System.Console.WriteLine(string.Format("数据总长度：{0}", binData.Length));
                    return binData;
                }
            }
        }
    }

    public class FirmwareInfo
    {
        /// <summary>
        /// Set from the constructor argument; BinFile always passes 1.
        /// </summary>
        public int type { get; set; }
        public string ChipCode { get; set; }
        public string BootCode { get; set; }
        public string ChipType { get; set; }
        public string Company { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Not filled by BinFile; it stays null unless a caller sets it.
        /// </summary>
        public string OEMVersion { get; set; }

        public DateTime Time { get; set; }

        public FirmwareInfo(int type)
        {
            this.type = type;
        }
    }
}
