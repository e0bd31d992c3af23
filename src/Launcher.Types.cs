/*
 * Nested data types for the Launcher form: an immutable disc record built once through its
 * constructor, a mutable particle record, and three plain structs whose field order matches the
 * Win32 WAVEFORMATEX, WAVEHDR and XINPUT_STATE layouts.
 */
using System.Windows.Forms;

partial class Launcher : Form
{
    sealed class GameDisc
    {
        public readonly string Serial;
        public readonly string Boot;
        public readonly string ExeName;
        public readonly string FolderName;
        public readonly string Sha1;
        public readonly string Name;

        public GameDisc(string serial, string boot, string exeName, string folderName, string sha1, string name)
        {
            Serial = serial;
            Boot = boot;
            ExeName = exeName;
            FolderName = folderName;
            Sha1 = sha1;
            Name = name;
        }

        /// <summary>
        /// Computed on each read by appending ".pc" to Boot, so a Boot of "ABC" gives "ABC.pc".
        /// </summary>
        public string ElfName
        {
            get { return Boot + ".pc"; }
        }
    }

    class Flake
    {
        public float X;
        public float Y;
        public float VX;
        public float VY;
        public float Size;
        public float Phase;
        public bool Ember;
    }

    struct WaveFormat
    {
        public short tag;
        public short ch;
        public int rate;
        public int bytes;
        public short align;
        public short bits;
        public short size;
    }

    /// <summary>
    /// The nint fields take the process pointer size, so this struct's size differs between 32-bit
    /// and 64-bit processes.
    /// </summary>
    struct WaveHdr
    {
        public nint data;
        public int len;
        public int recorded;
        public nint user;
        public int flags;
        public int loops;
        public nint next;
        public nint reserved;
    }

    struct XInputState
    {
        /// <summary>
        /// The packet counter comes first, followed by the gamepad fields in XINPUT_GAMEPAD order.
        /// </summary>
        public uint packet;
        public ushort buttons;
        public byte lt;
        public byte rt;
        public short lx;
        public short ly;
        public short rx;
        public short ry;
    }
}
