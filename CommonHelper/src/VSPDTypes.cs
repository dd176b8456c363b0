/*
 * Declares the event delegates for setting up virtual serial ports and the sequential-layout
 * classes that mirror port information returned by a driver. It also declares vspdInfo, a managed
 * summary built from those classes with a list of per-program access entries.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CommonHelper
{
    /// <summary>
    /// 安装虚拟串口结果
    /// </summary>
    public delegate void InstallVSPDHandle(object sender, bool result);

    /// <summary>
    /// 创建虚拟串口对结果
    /// </summary>
    public delegate void CreatePairHnadle(object sender, bool result, string port1, string port2);

    /// <summary>
    /// 端口的应用访问权限，Mask 为 UTF-16 程序名掩码
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class ProgramAccess
    {
        /// <summary>
        /// Marshalled inline as a fixed 260-character UTF-16 buffer, so a longer mask is cut off on
        /// the way out.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Mask;
        public int AccessState;
    }

    /// <summary>
    /// 信号线
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class Wiring
    {
        public int DTR;
        public int RTS;
        public int OUT1;
        public int OUT2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class LineControl
    {
        public byte wordLength;
        public byte parity;
        public byte stopBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class HandFlow
    {
        public int controlHandShake;
        public int flowReplace;
        public uint XonLimit;
        public uint XoffLimit;
    }

    /// <summary>
    /// Not laid out for marshalling; its three flags are plain managed values, unlike the uint
    /// State field of SerialPortInfo.
    /// </summary>
    public class State
    {
        public bool Opened;
        public bool StrictBaudrate;
        public bool Break;
    }

    /// <summary>
    /// 驱动返回的端口信息布局
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class SerialPortInfo
    {
        /// <summary>
        /// The sequential layout fixes each field's offset in the unmanaged block, so fields must
        /// not be reordered or retyped.
        /// </summary>
        public uint Size;
        public uint QueryBusInfo;
        public uint ProgramList;
        public uint AccessList;
        public uint ConnectedInstance;
        /// <summary>
        /// As the only 64-bit field it is aligned to an 8-byte offset, so four bytes of padding
        /// follow the five uints before it.
        /// </summary>
        public ulong TimeoutsAddr;
        public uint RxCount;
        public uint TxCount;
        public uint Baudrate;
        public LineControl LineControl;
        public Wiring Wiring;
        public HandFlow HandFlow;
        public uint State;
    }

    /// <summary>
    /// 虚拟串口信息
    /// </summary>
    public class vspdInfo
    {
        public string name;
        public string applicationName;
        public uint RxCount;
        public uint TxCount;
        public uint ConnectedInstance;
        public uint baudrate;
        public LineControl lineControl;
        public Wiring wiring;
        public HandFlow handFlow;
        public State state;
        public List<ProgramAccess> accessList;
    }
}
