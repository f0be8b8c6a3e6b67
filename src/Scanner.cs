/*
 * Wraps a native device scan. Unmanaged buffers for up to 8 controller records and 128 slave
 * records are passed to the native Scan export. On Success, the number of records it reports is
 * copied into managed arrays. On any other result the method logs the result and returns false
 * with empty arrays. Both buffers are freed in a finally block, and the struct field order and
 * string length set the byte layout shared with the native side.
 */
using System;
using System.Runtime.InteropServices;

// ReSharper disable InconsistentNaming

namespace ScannerDemo
{
    /// <summary>
    ///     ScannerLib日志类型
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        ///     Error级日志
        /// </summary>
        LogError,

        /// <summary>
        ///     Warning级日志
        /// </summary>
        LogWarning,

        /// <summary>
        ///     Info级日志
        /// </summary>
        LogInfo
    }

    /// <summary>
    ///     伺服设备的控制器信息
    /// </summary>
    public struct ControllerInfo
    {
        /// <summary>
        ///     控制器所在管理局的编号
        /// </summary>
        public byte BusNo;

        /// <summary>
        ///     驱动器模块名称
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
        public string Name;

        /// <summary>
        ///     驱动器固件的大版本号
        /// </summary>
        public byte FirmwareMajorVersion;

        /// <summary>
        ///     驱动器固件的控制周期
        /// </summary>
        public ushort ControlPeriod;

        /// <summary>
        ///     最大PPC
        /// </summary>
        public ushort MaxPPC;

        /// <summary>
        ///     驱动器固件的小版本号
        /// </summary>
        public byte FirmwareMinorVersion;

        /// <summary>
        ///     驱动器固件的构建号
        /// </summary>
        public byte FirmwareBuildNo;
    }

    /// <summary>
    ///     ScanResult定义从设备扫描结果的状态
    /// </summary>
    public enum ScanResult
    {
        /// <summary>
        /// Unknown is not used by this program.
        /// </summary>
        Unknown = -1,

        /// <summary>
        ///     正常
        /// </summary>
        Success = 0,

        /// <summary>
        ///     连接驱动程序失败
        /// </summary>
        ConnectDriverError = 1,

        /// <summary>
        ///     配置网络设备失败
        /// </summary>
        ConfigureDeviceError = 2,

        /// <summary>
        ///     配置Scanner失败
        /// </summary>
        ConfigureScannerError = 3,

        /// <summary>
        ///     初始化网络设备失败
        /// </summary>
        InitializeDeviceError = 4,

        /// <summary>
        ///     初始化主站失败
        /// </summary>
        InitializeSoemMasterError = 5,

        /// <summary>
        ///     扫描从站失败
        /// </summary>
        ScanSlavesError = 6                 
    }


    /// <summary>
    /// Marshalled as two consecutive 4-byte ints, so each record takes 8 bytes in the native slave
    /// buffer and the fields must stay in this order.
    /// </summary>
    public struct SlaveInfo
    {
        public int VendorID;
        public int ProductID;
    }
    
    
    public class Scanner
    {
        /// <summary>
        /// Number of ControllerInfo records the controller buffer holds; the native call receives
        /// no separate limit for it.
        /// </summary>
        const int MaxControllerCount = 8;

        /// <summary>
        /// Native export that fills caller-allocated buffers and reports how many records it wrote
        /// through the out counts; busNo defaults to 0, and the managed overload below shares the
        /// name but not the parameter list.
        /// </summary>
        [DllImport("DeviceScanner.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern ScanResult Scan(IntPtr controllerInfos, out int controllerCount,
                                      IntPtr slaveInfos, out int slaveCount, int maxSlaveCount, int busNo = 0);

        /// <summary>
        ///     在指定的管路上扫描伺服控制器与从站信息
        /// </summary>
        /// <param name="controllerInfos">伺服控制器的信息</param>
        /// <param name="slaveInfos">从站设备的信息</param>
        public static bool Scan(out ControllerInfo[] controllerInfos, out SlaveInfo[] slaveInfos)
        {
            // Starting at IntPtr.Zero lets the finally block skip freeing a buffer that was never
            // allocated, for example when an allocation throws.
            IntPtr pControllerInfo = IntPtr.Zero;
            IntPtr pSlaveInfo = IntPtr.Zero;

            try
            {
                int bufSlaveCount = 1;
                // Marshal.SizeOf gives the unmanaged size including any padding, which is the
                // stride used both for allocating and for walking the buffers.
                int sizeofSlaveInfo = Marshal.SizeOf(typeof(SlaveInfo));
                int sizeofControllerInfo = Marshal.SizeOf(typeof(ControllerInfo));

                //分配控制器信息的内存
                pControllerInfo = Marshal.AllocHGlobal(sizeofControllerInfo * MaxControllerCount);

                //分配从站信息的内存（保证busNo<128,VendorID,ProductID为int型）
                int maxSlaveCount = -1;
                if (bufSlaveCount != 0)
                {
                    // Room for 32 * 4 = 128 slave records; with the 8-byte SlaveInfo this
                    // allocates 1024 bytes.
                    maxSlaveCount = 32 * 4;
                    pSlaveInfo = Marshal.AllocHGlobal(sizeofSlaveInfo * maxSlaveCount);
                }

                // busNo is not passed, so the default 0 applies.
                ScanResult scanResult = Scan(pControllerInfo, out var controllerCount, pSlaveInfo, out var slaveCount, maxSlaveCount);

                //扫描失败返回空结果
                if (scanResult != ScanResult.Success)
                {
                    Console.WriteLine($"++++++ 扫描失败 ++++++ : {scanResult}");

                    // Empty arrays rather than null let callers loop over the results without a
                    // null check.
                    controllerInfos = Array.Empty<ControllerInfo>();
                    slaveInfos = Array.Empty<SlaveInfo>();

                    return false;
                }

                // Arrays are sized from the counts the native side reported, not from the buffer
                // capacities.
                controllerInfos = new ControllerInfo[controllerCount];
                slaveInfos = new SlaveInfo[slaveCount];

                
                //控制器信息编组
                IntPtr curPointer = pControllerInfo;
                // Each record is copied out at offset i * sizeofControllerInfo; the pointer
                // advances by the struct size after every copy.
                for (int i = 0; i < controllerCount; i++)
                {
                    controllerInfos[i] = (ControllerInfo)Marshal.PtrToStructure(curPointer, typeof(ControllerInfo));
                    curPointer += sizeofControllerInfo;
                }

                //从站信息编组
                curPointer = pSlaveInfo;
                // Same walk for slaves: the third slave, i = 2, is read at byte offset 16.
                for (int i = 0; i < slaveCount; i++)
                {
                    slaveInfos[i] = (SlaveInfo)Marshal.PtrToStructure(curPointer, typeof(SlaveInfo));
                    curPointer += sizeofSlaveInfo;
                }

                foreach (var controllerInfo in controllerInfos)
                {
                    Console.WriteLine("+++++ ControllerName: " + controllerInfo.Name);
                }

                foreach (var item in slaveInfos)
                {
                    Console.WriteLine($"++++++ slaveInfo : {item.ProductID},{item.VendorID}");
                }

                return true;
            }
            finally
            {
                // Runs after the copies above, so the managed arrays no longer depend on this
                // memory when it is freed.
                if (pControllerInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pControllerInfo);
                }

                if (pSlaveInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pSlaveInfo);
                }
            }
        }
    }
}
