/*
 * Manages virtual serial port pairs through functions exported by vspdctl.dll, plus lookups in the
 * Windows registry. InstalledVSPD and InstallVSPD search the Uninstall registry entries through
 * checkIsInstall and findProduct. InstallVSPD runs the installer silently on a background task,
 * then polls uninstallVSPD until it has killed the monitor process, and reports through
 * InstallVSPDEvent. CreatePair runs the native call on a task, then writes a record of the pair
 * under the registry key that GetVirtualPort lists, and reports through CreatePairEvent. The
 * remaining wrappers copy managed values into unmanaged buffers at offsets taken from marshaled
 * layouts, call the export and free the buffer. The parameterless QueryBus walks the port records
 * and calls QueryBus(port) for each; the static version string is shared by the install check and
 * every registry path.
 */
using LogHelper;
using Microsoft.Win32;
using System.IO.Ports;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CommonHelper
{
    /// <summary>
    /// vspd虚拟串口工具
    /// </summary>
    public partial class VSPDHelper
    {
        #region Helpers
        //判断软件版本
        public static string version = "6.0";
        /// <summary>
        /// The value returned is checkIsInstall's own result, which is true as soon as an entry
        /// whose DisplayName contains "VSPDDriver" is found, whatever version it names. In that
        /// other-version case the lookup also starts that entry's uninstaller. The isInstall flag
        /// is not used, and any exception gives false.
        /// </summary>
        public bool InstalledVSPD
        {
            get
            {
                try
                {
                    bool isInstall = false;
                    // The second argument is a substring, the wanted version, that must appear in
                    // DisplayName for a match to count as the wanted install. It does not select
                    // the registry path to search.
                    return checkIsInstall("VSPDDriver", version, ref isInstall);
                }
                catch { return false; }
            }
        }
        /// <summary>
        /// Returns true when findProduct finds a name match in either registry view, and sets
        /// result to true only if that entry also contains the version. For example, "VSPDDriver
        /// 6.0" with versionKey "6.0" returns true and sets result to true. "VSPDDriver 7.0"
        /// returns true, leaves result false and starts that entry's uninstaller.
        /// </summary>
        private bool checkIsInstall(string nameKey, string versionKey, ref bool result)
        {
            RegistryKey uninstallKey;
            //一个判断软件是否安装的函数
            uninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            // A name match ends the search at once. The ref flag, not this return value, says
            // whether the version matched.
            if (findProduct(uninstallKey, nameKey, versionKey, ref result))
            {
                return true;
            }
            uninstallKey.Close();
            // The 64-bit view is searched only on a 64-bit operating system. On a 32-bit system
            // the search above is the only one.
            if (Environment.Is64BitOperatingSystem)
            {
                // Registry64 forces the 64-bit view whatever the bitness of the process, so
                // entries hidden from a 32-bit process are reached here.
                RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey registryKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (findProduct(registryKey, nameKey, versionKey, ref result))
                {
                    return true;
                }
                localKey.Close();
                registryKey.Close();
            }

            // False means that neither view has an entry whose DisplayName contains nameKey. The
            // caller's flag keeps the value it was passed.
            return false;
        }

        /// <summary>
        /// 在卸载列表中查找软件，版本不一致时启动其卸载程序
        /// </summary>
        private static bool findProduct(RegistryKey uninstallKey, string nameKey, string versionKey, ref bool result)
        {
            // Subkeys are visited in the order GetSubKeyNames returns them, and only the first
            // name match is acted on; later entries are never inspected. A match either sets
            // result, or starts that entry's UninstallString, and returns true in both cases.
            string[] subNames = uninstallKey.GetSubKeyNames();
            for (int i = 0; i < subNames.Length; i++)
            {
                RegistryKey subKey = uninstallKey.OpenSubKey(subNames[i]);
                object value = subKey.GetValue("DisplayName");
                if (value == null)
                {
                    subKey.Close();
                    continue;
                }
                // Both sides are lowered before comparing, so the match ignores case; "vspddriver
                // 6.0" matches nameKey "VSPDDriver".
                if (!value.ToString().ToLower().Contains(nameKey.ToLower()))
                {
                    subKey.Close();
                    continue;
                }
                if (value.ToString().ToLower().Contains(versionKey.ToLower()))
                {
                    result = true;
                }
                else
                {
                    // If the entry has no UninstallString, nothing is started, but the method
                    // still returns true for the name match.
                    object uninstall = subKey.GetValue("UninstallString");
                    if (uninstall != null)
                    {
                        // The uninstaller is started without waiting for it, so this method
                        // returns while it may still be running.
                        Process proc = new Process();
                        proc.StartInfo.FileName = uninstall.ToString();
                        proc.Start();
                    }
                }
                subKey.Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 通过关闭进程方式卸载虚拟串口程序
        /// </summary>
        /// <returns></returns>
        private bool uninstallVSPD()
        {
            // Returns true only if at least one VSPDMonitor process was found and every one was
            // killed without an exception. Finding none gives false, which is what keeps the
            // polling loop in InstallVSPD going.
            bool result = false;
            try
            {
                var processes = Process.GetProcessesByName("VSPDMonitor");
                if (processes != null && processes.Length > 0)
                {
                    for (int i = 0; i < processes.Length; i++)  //杀死进程
                    {
                        // The one-second pause comes before each kill, so killing N processes
                        // takes at least N seconds.
                        System.Threading.Thread.Sleep(1000); //等待窗口关闭
                        processes[i].Kill();
                        processes[i].Dispose();
                    }
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("vpsd,uninstallVSPD", ex);
                return false;
            }
            return result;
        }

        /// <summary>
        /// 安装虚拟串口十分消耗CPU资源，改成异步
        /// </summary>
        /// <param name="exePath"></param>
        /// <returns></returns>
        public void InstallVSPD(string exePath)
        {
            try
            {
                // StartNew queues the work on the thread pool, so InstallVSPD returns at once. The
                // outcome is known only through InstallVSPDEvent, which is raised on that
                // background thread, so handlers that touch UI state must marshal back themselves.
                Task.Factory.StartNew(() =>
                {
                    bool isInstall = false;
                    // A driver of the wanted version ends the task at once with a true event and no
                    // installer run. An older one has its uninstaller started, and the installer runs.
                    if (checkIsInstall("VSPDDriver", version, ref isInstall) && isInstall)
                    {
                        if (InstallVSPDEvent != null)
                        {
                            InstallVSPDEvent(this, true);
                        }
                        return;
                    }
                    // The installer is started directly, without the shell, using /VERYSILENT.
                    // WaitForExit then blocks this task until the installer process ends.
                    Process proc = new Process();
                    proc.StartInfo.FileName = exePath;
                    proc.StartInfo.Arguments = "/VERYSILENT ";
                    proc.StartInfo.UseShellExecute = false;
                    proc.Start();
                    proc.WaitForExit();
                    //等待安装后启动的监控程序并关闭
                    for (int i = 0; i <= 2500; i++)
                    {
                        if (uninstallVSPD())
                        {
                            if (InstallVSPDEvent != null)
                            {
                                InstallVSPDEvent(this, true);
                            }
                            return;
                        }
                        Thread.Sleep(300);
                    }
                    // Reached only if the monitor never appeared. The result is true only when an
                    // entry matching both name and version is found. If it finds an entry of
                    // another version, that entry's uninstaller is started again.
                    var result = checkIsInstall("VSPDDriver", version, ref isInstall) && isInstall;
                    if (InstallVSPDEvent != null)
                    {

                        InstallVSPDEvent(this, result);

                    }
                }
                    ).ContinueWith(task =>
                    {
                        // A failure inside the task, such as an installer that cannot be started,
                        // is logged and reported as false.
                        Log.Error("安装VSPD程序异常：", task.Exception);
                        // The continuation runs only when the task faulted, and it reports false
                        // after logging.
                        if (InstallVSPDEvent != null)
                        {
                            InstallVSPDEvent(this, false);
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                // This catch covers only failures while scheduling the task. Exceptions thrown
                // inside the task go to the continuation above.
                Log.Error("安装VSPD程序异常：", ex);
                if (InstallVSPDEvent != null)
                {
                    InstallVSPDEvent(this, false);

                }
            }
        }


        /// <summary>
        /// Carries the boolean outcome of InstallVSPD, raised from a worker thread.
        /// </summary>
        public event InstallVSPDHandle InstallVSPDEvent;
        /// <summary>
        /// Carries the success flag and the two port names from CreatePair. When an exception
        /// occurs, the names are empty strings.
        /// </summary>
        public event CreatePairHnadle CreatePairEvent;
        /// <summary>
        /// Both arguments are marshaled as AsAny with the ANSI character set, and are given
        /// StringBuilder instances by the wrapper below. SetLastError keeps the native error code
        /// readable after the call.
        /// </summary>
        [DllImport("vspdctl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern bool CreatePair([MarshalAs(UnmanagedType.AsAny), In] Object port1, [MarshalAs(UnmanagedType.AsAny), In] Object port2);
        /// <summary>
        /// Returns at once; the pair is created on a task, and the result arrives through
        /// CreatePairEvent. Success needs both a true native result and a successful registry
        /// write. For example, "COM5" and "COM6" give a key named COM5_COM6 with values Port1=COM5
        /// and Port2=COM6.
        /// </summary>
        public void CreatePair(String Port1, String Port2)
        {
            new Task(() =>
            {
                try
                {
                    System.Text.StringBuilder Pt1 = new System.Text.StringBuilder(Port1);
                    System.Text.StringBuilder Pt2 = new System.Text.StringBuilder(Port2);
                    bool result = CreatePair(Pt1, Pt2);

                    if (result)
                    {
                        // isExistsVirtualSerial opens or creates the pair key and writes both
                        // names. It fails only when that write throws, which turns a native
                        // success into a reported failure.
                        if (!isExistsVirtualSerial(Port1, Port2))
                        {
                            result = false;
                        }

                    }
                    // The 500 ms pause happens before every report, on success or on native
                    // failure.
                    Thread.Sleep(500);
                    if (CreatePairEvent != null)
                    {
                        CreatePairEvent(this, result, Port1, Port2);
                    }
                }
                catch (Exception ex)
                {
                    if (CreatePairEvent != null)
                    {

                        CreatePairEvent(this, false, "", "");
                    }
                    Log.Error("vspd,CreatePair", ex);
                }

            }).Start();

        }
        /// <summary>
        /// 获取虚拟串口
        /// </summary>
        public List<string> GetVirtualPort
        {
            // A new list is built on every read. The entries are key names stored as written by
            // isExistsVirtualSerial, such as "COM5_COM6", and are not split into separate ports.
            get
            {
                //操作注册表查看
                List<string> pair = new List<string>();
                try
                {
                    // Pairs are read from the registry records written by this helper and named
                    // "Port1_Port2", not from the driver itself. The key is opened for reading
                    // only. Any failure, such as a missing key, yields an empty list.
                    RegistryKey pairsKey = Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\Eltima\Virtual Serial Port Driver for Windows {0}\PortPairs", version));
                    string[] subNames = pairsKey.GetSubKeyNames();
                    if (subNames.Length > 0)
                        pair.AddRange(subNames);
                    pairsKey.Close();
                }
                catch { }
                return pair;
            }
        }
        /// <summary>
        /// 判断端口是否存在
        /// </summary>
        /// <param name="com"></param>
        /// <param name="com1"></param>
        /// <returns></returns>
        private static bool isExistsVirtualSerial(Object com, Object com1)
        {

            // Opens the pair key writable, or creates it when absent, then stores both names as
            // values. Both objects are formatted into the key name with their ToString text. It
            // returns true once the writes succeed; an exception, for example from lacking rights
            // to write under LocalMachine, is logged and gives false.
            bool result = false;
            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(String.Format(@"SOFTWARE\Eltima\Virtual Serial Port Driver for Windows {0}\PortPairs\{1}_{2}", version, com, com1), true);


                if (key == null)
                {
                    // CreateSubKey also creates any missing parent keys along the path, so the
                    // first pair can be recorded on a machine without the PortPairs key.
                    key = Registry.LocalMachine.CreateSubKey(String.Format(@"SOFTWARE\Eltima\Virtual Serial Port Driver for Windows {0}\PortPairs\{1}_{2}", version, com, com1));

                }

                key.SetValue("Port1", com);
                key.SetValue("Port2", com1);
                key.Close();
                result = true;
            }
            catch (System.Exception ex)
            {
                if (key != null)
                {
                    key.Close();
                }
                Log.Error("isExistsVirtualSerial", ex);

            }



            return result;
        }

        [DllImport("vspdctl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern bool DeletePair(System.Text.StringBuilder port);
        /// <summary>
        /// The extern is named DeleteAllPairs and mapped to the export DeleteAll with EntryPoint.
        /// The public DeleteAll below has the same parameterless signature, so the two could not
        /// share a name.
        /// </summary>
        [DllImport("vspdctl.dll", EntryPoint = "DeleteAll", SetLastError = true)]
        static extern bool DeleteAllPairs();

        /// <summary>
        /// 删除所有虚拟串口
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DeleteAll()
        {
            // Only the native call is made; the pair records under the registry key that
            // GetVirtualPort reads are left as they are.
            return DeleteAllPairs();
        }

        /// <summary>
        /// 删除虚拟串口
        /// </summary>
        /// <param name="Port"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DeletePair(String Port)
        {
            // The port name is wrapped in a StringBuilder so the ANSI extern overload is chosen.
            // The 500 ms pause follows whatever the native result is.
            var result = DeletePair(new System.Text.StringBuilder(Port));
            Thread.Sleep(500);
            return result;
        }
        /// <summary>
        /// 设置速度同步
        /// </summary>
        /// <param name="SetStrictBaudrate"></param>
        /// <returns></returns>
        [DllImport("vspdctl.dll", EntryPoint = "SetStrictBaudrate", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern bool SetStrictBaudrateNative(System.Text.StringBuilder port, bool strictBaudrate);
        /// <summary>
        /// Passes the port and the flag straight to the SetStrictBaudrate export and returns its
        /// result unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetStrictBaudrate(String Port, Boolean SetStrictBaudrate)
        {
            return SetStrictBaudrateNative(new System.Text.StringBuilder(Port), SetStrictBaudrate);
        }
        /// <summary>
        /// 设置断线
        /// </summary>
        /// <param name="bBreak"></param>
        /// <returns></returns>
        [DllImport("vspdctl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern bool SetBreak(System.Text.StringBuilder port, bool bBreak);
        /// <summary>
        /// The String argument is wrapped in a StringBuilder, which selects the extern overload
        /// rather than this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetBreak(String Port, bool bBreak)
        {
            return SetBreak(new System.Text.StringBuilder(Port), bBreak);
        }



        /// <summary>
        /// 设置应用权限
        /// </summary>
        /// <param name="Port"></param>
        /// <param name="accessList"></param>
        /// <returns></returns>
        [DllImport("vspdctl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern bool SetAccessList(System.Text.StringBuilder port, IntPtr accessList, int size);
        /// <summary>
        /// A null or empty port, or a null or empty list, returns false with no native call.
        /// Otherwise the list is packed into one contiguous block of Count records, each
        /// SizeOf(ProgramAccess) bytes, and the native side receives the total byte count. The
        /// block is freed after the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetAccessList(String Port, List<ProgramAccess> accessList)
        {
            if (Port == null || Port == "" || accessList == null || accessList.Count == 0) return false;
            int size = Marshal.SizeOf(typeof(ProgramAccess)) * accessList.Count;
            IntPtr ptr = Marshal.AllocHGlobal(size);
            for (int i = 0; i < accessList.Count; i++)
            {
                // Each write lands at the field offset plus the record index times the record
                // size. With record size S, record 2 starts at byte 2*S.
                Marshal.WriteInt32(ptr, Marshal.OffsetOf(typeof(ProgramAccess), "AccessState").ToInt32()
                + Marshal.SizeOf(typeof(ProgramAccess)) * i, accessList[i].AccessState);
                // The mask is encoded as UTF-16 and copied to the start of its record. A 2-byte
                // zero terminator is written right after it, so "a.exe" fills 10 bytes and the
                // terminator of record i sits at i*S+10.
                var maskByte = Encoding.Unicode.GetBytes(accessList[i].Mask);
                Marshal.Copy(maskByte, 0, (IntPtr)(uint)((int)ptr + Marshal.SizeOf(typeof(ProgramAccess)) * i), maskByte.Length);
                Marshal.WriteInt16(ptr, Marshal.SizeOf(typeof(ProgramAccess)) * i + maskByte.Length, 0);
            }

            bool result = SetAccessList(new System.Text.StringBuilder(Port), ptr, size);
            Marshal.FreeHGlobal(ptr);
            return result;
        }
        /// <summary>
        /// 设置信号线
        /// </summary>
        /// <param name="wr"></param>
        /// <returns></returns>
        [DllImport("vspdctl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern bool SetWiring(System.Text.StringBuilder port, IntPtr wiring, int size);
        /// <summary>
        /// A null or empty port, or a null wiring, returns false before anything is allocated. The
        /// four signals are written as 32-bit values at the field offsets of Wiring's marshaled
        /// layout, into a block of SizeOf(Wiring) bytes that is freed after the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetWiring(String Port, Wiring wr)
        {
            int size;
            IntPtr ptr;
            if (Port == null || Port == "") { return false; }
            if (wr == null) { return false; }
            size = Marshal.SizeOf(typeof(Wiring));
            ptr = Marshal.AllocHGlobal(size);
            Marshal.WriteInt32(ptr, Marshal.OffsetOf(typeof(Wiring), "DTR").ToInt32(), wr.DTR);
            Marshal.WriteInt32(ptr, Marshal.OffsetOf(typeof(Wiring), "RTS").ToInt32(), wr.RTS);
            Marshal.WriteInt32(ptr, Marshal.OffsetOf(typeof(Wiring), "OUT1").ToInt32(), wr.OUT1);
            Marshal.WriteInt32(ptr, Marshal.OffsetOf(typeof(Wiring), "OUT2").ToInt32(), wr.OUT2);
            bool result = SetWiring(new System.Text.StringBuilder(Port), ptr, size);
            Marshal.FreeHGlobal(ptr);
            return result;
        }



        /// <summary>
        /// Sequential layout keeps the fields in declaration order when the class is marshaled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class QueryBusPortInfo
        {
            public uint QueryBus;
            [MarshalAs(UnmanagedType.AsAny)]
            public PortName[] ArrPortName;
        }

        private class PortName
        {
            /// <summary>
            /// ByValTStr with SizeConst 512 marshals the name as a fixed inline buffer of 512
            /// characters rather than as a pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string Port;
            public int ConnectedInstance;
        }


        /// <summary>
        /// The caller allocates both buffers and passes their sizes. A false return leaves a Win32
        /// error code that GetLastWin32Error can read because SetLastError is set.
        /// </summary>
        [DllImport("vspdctl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern bool QueryBus(IntPtr inBuffer, uint inSize, IntPtr outBuffer, uint outSize);

        /// <summary>
        /// Sequential layout makes marshaled offsets follow the listed field order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class PortInfoData
        {
            public uint Size;
            public uint QueryBusInfo;
            public uint ProgramList;
            public uint AccessList;
            public uint ConnectedInstance;
            public ulong TimeoutsAddr;
            public uint RxCount;
            public uint TxCount;
            public BaudRateData BaudRate;
            public LineControlData LineControl;
            public WiringData Wiring;
            public HandFlowData HandFlow;
            public StateData State;
            public QueryBusPortInfo PortInfo;
        }
        [StructLayout(LayoutKind.Sequential)]
        private class BaudRateData
        {
            public uint Baudrate;
        }
        [StructLayout(LayoutKind.Sequential)]
        private class HandFlowData
        {
            public uint controlHandShake;
            public uint flowReplace;
            public int XonLimit;
            public int XoffLimit;
        }
        [StructLayout(LayoutKind.Sequential)]
        private class LineControlData
        {
            public byte wordLength;
            public byte parity;
            public byte stopBits;
        }
        [StructLayout(LayoutKind.Sequential)]
        private class StateData
        {
            public uint state;
        }
        [StructLayout(LayoutKind.Sequential)]
        private class WiringData
        {
            public byte DTR;
            public byte RTS;
            public byte OUT1;
            public byte OUT2;
        }

        /// <summary>
        /// 查询当前分配的端口得参数信息
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public vspdInfo QueryBus(string port)
        {
            // Returns null when the native query fails with any error other than 122. Otherwise it
            // returns a vspdInfo decoded field by field from the output buffer.
            vspdInfo info;
            IntPtr reBuf;
            info = new vspdInfo();
            uint outsize = 1024;
            // The 264-byte input holds its own size at offset 0 and the value 2 at offset 4; the
            // parameterless overload writes 1 there. The UTF-16 port name follows from offset 8,
            // with a 2-byte terminator. "COM5" fills bytes 8 to 15 and the terminator bytes 16 and
            // 17, so the name can hold at most 127 code units.
            IntPtr buffer = Marshal.AllocHGlobal(264);
            Marshal.WriteInt32(buffer, 0, 264);

            Marshal.WriteInt32(buffer, 4, 2);
            byte[] bufData = Encoding.Unicode.GetBytes(port);
            Marshal.Copy(bufData, 0, (IntPtr)(uint)((int)buffer + 8), bufData.Length);
            Marshal.WriteInt16(buffer, 8 + bufData.Length, 0);
            reBuf = Marshal.AllocHGlobal((int)outsize);
            // Error 122 is the only one that retries, each time with the output buffer doubled:
            // 1024, then 2048, then 4096 bytes. Every other error frees both buffers and returns
            // null.
            while (!QueryBus(buffer, 264, reBuf, outsize))
            {
                if (Marshal.GetLastWin32Error() != 122)
                {
                    Marshal.FreeHGlobal(reBuf);
                    Marshal.FreeHGlobal(buffer);
                    return null;
                }
                Marshal.FreeHGlobal(reBuf);

                outsize *= 2;
                reBuf = Marshal.AllocHGlobal((int)outsize);
            }
            Marshal.FreeHGlobal(buffer);

            info.name = port;
            // The ProgramList field holds an offset from the start of the buffer to a string. Zero
            // means there is no name, and applicationName is left unset.
            int nameOffset = Marshal.ReadInt32(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "ProgramList").ToInt32());
            if (nameOffset != 0)
            {
                info.applicationName = Marshal.PtrToStringAuto((IntPtr)(uint)((int)reBuf + nameOffset));
            }
            // Counters and the baud rate are read as 32-bit values and cast to uint, so values
            // above int.MaxValue keep their unsigned meaning.
            info.RxCount = (uint)Marshal.ReadInt32(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "RxCount").ToInt32());
            info.TxCount = (uint)Marshal.ReadInt32(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "TxCount").ToInt32());
            info.ConnectedInstance = (uint)Marshal.ReadInt32(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "ConnectedInstance").ToInt32());
            info.baudrate = (uint)Marshal.ReadInt32(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "Baudrate").ToInt32());
            info.lineControl = new LineControl();
            // Each line-control byte lies at the LineControl field offset plus that field's offset
            // inside LineControl.
            info.lineControl.stopBits = Marshal.ReadByte(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "LineControl").ToInt32() + Marshal.OffsetOf(typeof(LineControl), "stopBits").ToInt32());
            info.lineControl.parity = Marshal.ReadByte(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "LineControl").ToInt32() + Marshal.OffsetOf(typeof(LineControl), "parity").ToInt32());
            info.lineControl.wordLength = Marshal.ReadByte(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "LineControl").ToInt32() + Marshal.OffsetOf(typeof(LineControl), "wordLength").ToInt32());
            info.wiring = new Wiring();
            info.wiring.DTR = Marshal.ReadByte(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "Wiring").ToInt32() + Marshal.OffsetOf(typeof(Wiring), "DTR").ToInt32());
            info.wiring.RTS = Marshal.ReadByte(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "Wiring").ToInt32() + Marshal.OffsetOf(typeof(Wiring), "RTS").ToInt32());
            info.wiring.OUT1 = Marshal.ReadByte(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "Wiring").ToInt32() + Marshal.OffsetOf(typeof(Wiring), "OUT1").ToInt32());
            info.wiring.OUT2 = Marshal.ReadByte(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "Wiring").ToInt32() + Marshal.OffsetOf(typeof(Wiring), "OUT2").ToInt32());
            info.handFlow = new HandFlow();
            info.handFlow.controlHandShake = Marshal.ReadInt32(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "HandFlow").ToInt32() + Marshal.OffsetOf(typeof(HandFlow), "controlHandShake").ToInt32());
            info.handFlow.flowReplace = Marshal.ReadInt32(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "HandFlow").ToInt32() + Marshal.OffsetOf(typeof(HandFlow), "flowReplace").ToInt32());
            info.handFlow.XoffLimit = (uint)Marshal.ReadInt32(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "HandFlow").ToInt32() + Marshal.OffsetOf(typeof(HandFlow), "XoffLimit").ToInt32());
            info.handFlow.XonLimit = (uint)Marshal.ReadInt32(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "HandFlow").ToInt32() + Marshal.OffsetOf(typeof(HandFlow), "XonLimit").ToInt32());
            info.state = new State();
            // Bit 0 sets Opened, bit 1 sets StrictBaudrate and bit 2 sets Break. A state of 5
            // gives Opened and Break true and StrictBaudrate false.
            uint state = (uint)Marshal.ReadInt32(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "State").ToInt32());
            info.state.Opened = (state & 1) == 1;
            info.state.StrictBaudrate = (state & 2) == 2;
            info.state.Break = (state & 4) == 4;
            info.accessList = new List<ProgramAccess>();
            // The AccessList field holds the record count, and the records start 4 bytes after it,
            // each SizeOf(ProgramAccess) long. Record 1's AccessState is read at AccessList + 4 +
            // the field offset + one record size.
            int accesslength = Marshal.ReadInt32(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "AccessList").ToInt32());
            for (int i = 0; i < accesslength; i++)
            {
                ProgramAccess access = new ProgramAccess();
                access.AccessState = Marshal.ReadInt32(reBuf, Marshal.OffsetOf(typeof(SerialPortInfo), "AccessList").ToInt32() + 4 + Marshal.OffsetOf(typeof(ProgramAccess), "AccessState").ToInt32() + Marshal.SizeOf(typeof(ProgramAccess)) * i);
                access.Mask = Marshal.PtrToStringAuto((IntPtr)(uint)((int)reBuf + Marshal.OffsetOf(typeof(SerialPortInfo), "AccessList").ToInt32() + 4 + Marshal.OffsetOf(typeof(ProgramAccess), "Mask").ToInt32() + Marshal.SizeOf(typeof(ProgramAccess)) * i));
                info.accessList.Add(access);
            }

            // The output buffer is freed only after every field has been read, since the strings
            // above are read directly from it.
            Marshal.FreeHGlobal(reBuf);
            return info;
        }


        /// <summary>
        /// Returns null when the native listing fails with any error other than 122, and an empty
        /// list when there are no records. The 8-byte input holds its own size and the value 1, and
        /// the output buffer grows by doubling exactly as in QueryBus(port).
        /// </summary>
        public List<vspdInfo> QueryBus()
        {
            List<vspdInfo> list = new List<vspdInfo>();
            //分配内存传入传出参数
            uint outsize = 1024;
            IntPtr inbuffer = Marshal.AllocHGlobal(8);
            Marshal.WriteInt32(inbuffer, 0, 8);
            Marshal.WriteInt32(inbuffer, 4, 1);
            IntPtr outbuffer = Marshal.AllocHGlobal((int)outsize);
            
            while (!QueryBus(inbuffer, 8, outbuffer, outsize))
            {
                if (Marshal.GetLastWin32Error() != 122L)
                {
                    Marshal.FreeHGlobal(outbuffer);
                    Marshal.FreeHGlobal(inbuffer);
                    return null;
                }
                Marshal.FreeHGlobal(outbuffer);
                outsize = (outsize * 2);
                outbuffer = Marshal.AllocHGlobal((int)outsize);

            }
            Marshal.FreeHGlobal(inbuffer);
            int length = 0;
            int nameOffset = 0;
            IntPtr record = outbuffer;

            // The output is a chain of variable-length records. Each starts with its byte length,
            // and the int at offset 4 is the name offset from the start of that record. A length
            // of zero ends the chain.
            length = Marshal.ReadInt32(record, 0);
            while (length != 0)
            {
                nameOffset = Marshal.ReadInt32(record, 4);
                if (nameOffset != 0)
                {
                    string _port = Marshal.PtrToStringAuto((IntPtr)(uint)((int)record + nameOffset));
                    // Every named port costs a second native query. Ports whose query returns null
                    // are left out of the list rather than failing the whole call.
                    vspdInfo info = QueryBus(_port);
                    if (info != null)
                    {
                        list.Add(info);
                    }

                }
                // Advances by the current record's length. Lengths 40, 48, 0 give records at
                // offsets 0 and 40, and reading stops at offset 88.
                record = (IntPtr)(uint)((int)record + length);
                length = Marshal.ReadInt32(record, 0);
            }
            Marshal.FreeHGlobal(outbuffer);
            return list;
        }
        #endregion
    }
}
