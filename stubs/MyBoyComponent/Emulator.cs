// Stand-in of the native emulator core (not an emulator): it keeps up to four consoles, each with its ROM, battery
// save, pressed keys and cheats, and their files, so that the app's pages run. No game code is executed.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Moga.Windows.Phone;
using PhoneStandIn;

namespace MyBoyComponent
{
    public class Emulator
    {
        private const int MaxConsoles = 4;
        private const int ScreenWidth = 240, ScreenHeight = 160;
        private const int BatterySize = 64;
        private const int StateSize = 16;
        private const uint StateMagic = 0x5453424D; // "MBST"
        private const uint RomStart = 0x08000000, RomEnd = 0x09FFFFFF;
        private const int GameCodeOffset = 0xAC;

        private class GameConsole
        {
            public string Name;
            public int SaveNumber;
            public byte[] Rom;
            public uint RomChecksum;
            public byte[] Battery;
            public int Keys;
            public List<string> Cheats = new List<string>();

            public string BatteryPath
            {
                get
                {
                    string file = SaveNumber == 0 ? Name + ".sav" : string.Format("{0}.{1}.sav", Name, SaveNumber + 1);
                    return Path.Combine(PhoneFolders.LocalFolder, "save", file);
                }
            }
        }

        private static readonly uint[] crcTable = makeCrcTable();

        private readonly object sync = new object();
        private readonly List<GameConsole> consoles = new List<GameConsole>();
        private int active = -1;

        public event ExtKeyPressedEventHandler ExtKeyPressed;

        public event ShowMessageEventHandler ShowMessage;

        public bool IsTrial { get; set; }

        /// <summary>0 portrait up, 1 portrait down, 2 landscape left, 3 landscape right.</summary>
        public int Orientation { get; set; }

        /// <summary>1 is normal speed.</summary>
        public float GameSpeed { get; set; } = 1;

        public bool SoundEnabled { get; set; }

        public int MaxFrameSkips { get; set; }

        public ControllerManager MogaController { get; set; }

        /// <summary>No frames run in the stand-in, so there is nothing to pause.</summary>
        public void requestPause()
        {
        }

        public void requestResume()
        {
        }

        /// <summary>
        /// Adds a console running the first length bytes of rom and makes it active; reads its battery save. A game
        /// that needs a sensor the phone lacks is reported through ShowMessage on the calling thread.
        /// </summary>
        public void openConsole(byte[] rom, int length, string name)
        {
            if (rom == null)
            {
                throw new ArgumentNullException(nameof(rom));
            }
            if (length <= 0 || length > rom.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A console needs a name.", nameof(name));
            }

            byte[] copy = new byte[length];
            Array.Copy(rom, copy, length);

            lock (sync)
            {
                addConsole(name, copy, crc32(copy));
            }

            EmulatorMessage? message = getSensorMessage(copy);
            ShowMessageEventHandler handler = ShowMessage;
            if (message != null && handler != null)
            {
                handler(message.Value);
            }
        }

        /// <summary>Writes every console's battery save, since the app calls this once before closing them all.</summary>
        public void saveBattery()
        {
            lock (sync)
            {
                foreach (GameConsole console in consoles)
                {
                    string path = console.BatteryPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, console.Battery);
                }
            }
        }

        public int getNumConsoles()
        {
            lock (sync)
            {
                return consoles.Count;
            }
        }

        /// <summary>The active console's index, -1 with none.</summary>
        public int getActiveConsole()
        {
            lock (sync)
            {
                return active;
            }
        }

        public string getConsoleName(int index)
        {
            lock (sync)
            {
                return consoles[index].Name;
            }
        }

        /// <summary>For the tests: a new app process starts with no consoles and no listeners.</summary>
        internal void Reset()
        {
            closeAllConsoles();
            ExtKeyPressed = null;
            ShowMessage = null;
        }

        /// <summary>For the tests: the active console's ROM, pressed keys and cheats.</summary>
        internal byte[] ActiveRom { get { lock (sync) return consoles[active].Rom; } }
        internal int ActiveKeys { get { lock (sync) return consoles[active].Keys; } }
        internal List<string> ActiveCheats { get { lock (sync) return consoles[active].Cheats; } }

        /// <summary>The active console's name, null with none.</summary>
        public string getActiveConsoleName()
        {
            lock (sync)
            {
                return active < 0 ? null : consoles[active].Name;
            }
        }

        public void setActiveConsole(int index)
        {
            lock (sync)
            {
                if (index < 0 || index >= consoles.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
                active = index;
            }
        }

        /// <summary>Adds a console on console index's game, with its own battery save, and makes it active.</summary>
        public void linkNewConsole(int index)
        {
            lock (sync)
            {
                GameConsole console = consoles[index];
                addConsole(console.Name, console.Rom, console.RomChecksum);
            }
        }

        /// <summary>Closes the active console; the next remaining one (or the first) becomes active.</summary>
        public void closeConsole()
        {
            lock (sync)
            {
                if (active < 0)
                {
                    return;
                }
                consoles.RemoveAt(active);
                if (consoles.Count == 0)
                {
                    active = -1;
                }
                else if (active >= consoles.Count)
                {
                    active = 0;
                }
            }
        }

        public void closeAllConsoles()
        {
            lock (sync)
            {
                consoles.Clear();
                active = -1;
            }
        }

        /// <summary>Resets the active console: its keys are released.</summary>
        public void reset()
        {
            lock (sync)
            {
                if (active >= 0)
                {
                    consoles[active].Keys = 0;
                }
            }
        }

        /// <summary>
        /// Writes the active console's state (magic, ROM checksum, ROM length, pressed keys) into buffer and returns
        /// its length; 0 with no console. The native core's flag (true for a state slot) changes nothing here.
        /// </summary>
        public int saveState(byte[] buffer, bool slot)
        {
            lock (sync)
            {
                if (active < 0)
                {
                    return 0;
                }
                if (buffer.Length < StateSize)
                {
                    throw new ArgumentException("The buffer is too small for a state.", nameof(buffer));
                }
                GameConsole console = consoles[active];
                BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(0), StateMagic);
                BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(4), console.RomChecksum);
                BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(8), console.Rom.Length);
                BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(12), console.Keys);
                return StateSize;
            }
        }

        /// <summary>Loads a state into the active console: 0 when it is a state of that console's ROM, else 1.</summary>
        public int loadState(byte[] data, int length)
        {
            lock (sync)
            {
                if (active < 0 || data == null || length < StateSize || length > data.Length)
                {
                    return 1;
                }
                GameConsole console = consoles[active];
                if (BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0)) != StateMagic ||
                    BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)) != console.RomChecksum ||
                    BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8)) != console.Rom.Length)
                {
                    return 1;
                }
                console.Keys = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(12)) & 0xFFFF;
                return 0;
            }
        }

        /// <summary>
        /// Adds a cheat code ("ADDRESS VALUE", hex) of type gs1, gs3, cb or raw to the active console: 0 when kept,
        /// 1 (ROM mismatch) for a code that is not hex space hex, or a raw code writing past the end of the ROM.
        /// </summary>
        public int addCheat(string code, string type)
        {
            lock (sync)
            {
                if (active < 0)
                {
                    throw new InvalidOperationException("No console is running.");
                }
                GameConsole console = consoles[active];

                string[] parts = code == null ? new string[0] : code.Split(' ');
                uint address;
                if (parts.Length != 2 || parts[0].Length != 8 || parts[1].Length < 1 || parts[1].Length > 8 ||
                    !uint.TryParse(parts[0], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out address) ||
                    !uint.TryParse(parts[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _))
                {
                    return 1;
                }
                if (type == "raw" && address >= RomStart && address <= RomEnd && address - RomStart >= console.Rom.Length)
                {
                    return 1;
                }

                console.Cheats.Add(code);
                return 0;
            }
        }

        /// <summary>Drops the active console's cheats. The native core's flag (the app passes true) changes nothing here.</summary>
        public void clearCheats(bool restore)
        {
            lock (sync)
            {
                if (active >= 0)
                {
                    consoles[active].Cheats.Clear();
                }
            }
        }

        /// <summary>
        /// Presses keys on the active console; keys from bit 16 up (load, save, fast forward, screenshot, menu) are
        /// not kept but reported back at once through ExtKeyPressed.
        /// </summary>
        public void setKeyPressed(int keys)
        {
            lock (sync)
            {
                if (active >= 0)
                {
                    consoles[active].Keys |= keys & 0xFFFF;
                }
            }

            int extKeys = keys & ~0xFFFF;
            ExtKeyPressedEventHandler handler = ExtKeyPressed;
            if (extKeys != 0 && handler != null)
            {
                handler(extKeys);
            }
        }

        public void setKeyReleased(int keys)
        {
            lock (sync)
            {
                if (active >= 0)
                {
                    consoles[active].Keys &= ~keys;
                }
            }
        }

        /// <summary>
        /// Fills 240 x 160 ARGB pixels with the active console's picture: opaque colours taken from its ROM bytes,
        /// three a pixel; black with no console.
        /// </summary>
        public void getScreenShot(int[] pixels)
        {
            if (pixels.Length < ScreenWidth * ScreenHeight)
            {
                throw new ArgumentException("The picture is 240 x 160 pixels.", nameof(pixels));
            }

            lock (sync)
            {
                byte[] rom = active < 0 ? null : consoles[active].Rom;
                for (int i = 0; i < ScreenWidth * ScreenHeight; i++)
                {
                    int color = 0;
                    if (rom != null)
                    {
                        long at = 3L * i;
                        color = rom[at % rom.Length] << 16 | rom[(at + 1) % rom.Length] << 8 | rom[(at + 2) % rom.Length];
                    }
                    pixels[i] = unchecked((int)0xFF000000) | color;
                }
            }
        }

        /// <summary>Adds a console and makes it active; the caller holds the lock.</summary>
        private void addConsole(string name, byte[] rom, uint checksum)
        {
            if (consoles.Count >= MaxConsoles)
            {
                throw new InvalidOperationException("At most 4 consoles run at once.");
            }

            // The first console of a game uses <name>.sav, further ones <name>.2.sav to <name>.4.sav
            // (MainPage.getSavFileName): the lowest number no running console of that game uses.
            int number = 0;
            while (consoles.Exists(c => c.Name == name && c.SaveNumber == number))
            {
                number++;
            }

            GameConsole console = new GameConsole
            {
                Name = name,
                SaveNumber = number,
                Rom = rom,
                RomChecksum = checksum
            };
            // The save folder, where the core keeps battery saves, is there from the first console on.
            string path = console.BatteryPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            console.Battery = File.Exists(path) ? File.ReadAllBytes(path) : new byte[BatterySize];

            consoles.Add(console);
            active = consoles.Count - 1;
        }

        /// <summary>
        /// The sensor a game needs, from the first three characters of the ROM header's game code (the fourth is the
        /// region). The phone has no tilt, gyroscope or solar sensor; the trial names tilt and gyroscope as its own.
        /// </summary>
        private EmulatorMessage? getSensorMessage(byte[] rom)
        {
            if (rom.Length < GameCodeOffset + 4)
            {
                return null;
            }

            switch (Encoding.ASCII.GetString(rom, GameCodeOffset, 3))
            {
                case "KYG": // Yoshi Topsy-Turvy
                case "KHP": // Koro Koro Puzzle Happy Panechu!
                    return IsTrial ? EmulatorMessage.AccelerometerNotAvailForTrial : EmulatorMessage.AccelerometerNotAvail;
                case "RZW": // WarioWare: Twisted!
                    return IsTrial ? EmulatorMessage.GyroscopeNotAvailForTrial : EmulatorMessage.GyroscopeNotAvail;
                case "U3I": // Boktai: The Sun Is in Your Hand
                case "U32": // Boktai 2: Solar Boy Django
                case "U33": // Shin Bokura no Taiyou: Gyakushuu no Sabata
                    return EmulatorMessage.SolarSensorNotAvail;
                default:
                    return null;
            }
        }

        /// <summary>CRC-32 (IEEE, as in zip) of the ROM, which names it in a state.</summary>
        private static uint crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }

        private static uint[] makeCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int bit = 0; bit < 8; bit++)
                {
                    c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320 : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
