using System.Runtime.InteropServices;

namespace MiscData
{
    /// <summary>
    /// Compile and run settings of a script. A struct, so Script.ResetState may call
    /// Make4ConsumeSpeed on the default value before the caller's settings are copied in.
    /// </summary>
    public struct ExecParams
    {
        public bool SupprIO;
        public bool lib_mode;
        public bool jci_aggressive_unwrap;
        /// <summary>Largest statement count of one block; a bigger block throws BlockTooBigException.</summary>
        public int max_block_size;

        /// <summary>Usable defaults: real IO, exec mode, aggressive unwrapping, blocks of up to 1000 statements.</summary>
        public void hk()
        {
            // A default ExecParams has every flag false and max_block_size 0 until hk is called.
            SupprIO = false;
            lib_mode = false;
            jci_aggressive_unwrap = true;
            max_block_size = 1000;
        }

        /// <summary>Prefers run speed: jumps and calls into static blocks are unwrapped.</summary>
        public void Make4ConsumeSpeed()
        {
            // Only this field changes; the others keep their values.
            jci_aggressive_unwrap = true;
        }
    }

    /// <summary>Win32 POINT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        /// <summary>
        /// Sequential layout: x must stay before y to match the native struct.
        /// </summary>
        public int x;
        public int y;
    }
}

namespace StmParser
{
    public delegate void TxtBox(string text);

    public delegate void Stp();
}
