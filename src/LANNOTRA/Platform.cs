/*
 * Wraps a native platform library through P/Invoke to switch board slots, count them and read a
 * high-resolution counter, and also reports the assembly version, its folder and a fixed platform
 * code. Native results are passed back unchanged.
 */
using System.Runtime.InteropServices;
using System;
using System.IO;

namespace LANNOTRA{

    /// <summary>
    /// 声明OS系统类型
    /// </summary>
    public enum OSType
    {
        PC = 0,
        CE5 = 1,
        CE6 = 2,
        XPE = 3,
    }
    public static class Platform
    {
        /// <summary>
        /// Fixed at 1, which matches OSType.CE5; GetPlatForm returns it as is, with no runtime
        /// detection.
        /// </summary>
        private const int OSID =1;  //此参数用于注释对应作业环境;
        /// <summary>
        /// Every DllImport below resolves against this file name, so the library must be loadable
        /// at the first native call.
        /// </summary>
        private const string lib = "CE5_PlatFormBase.dll";

        [DllImport(lib)]
        private static extern int QueryCounter(ref long count);
        [DllImport(lib)]
        private static extern int QueryFrequency(ref long frequency);
        [DllImport(lib)]
        private static extern void ChangeSlot(byte slot);
        [DllImport(lib)]
        private static extern int GetMCUSlotCount();

        /// <summary>
        /// 获取类库版本号
        /// </summary>
        public static string GetVersion(){
            System.Reflection.Assembly exeAssembly =
                            System.Reflection.Assembly.GetExecutingAssembly();
            System.Reflection.AssemblyName name = exeAssembly.GetName();
            return name.Version.ToString();
        }

        /// <summary>
        /// 获取程式当前所在的路径
        /// </summary>
        public static string GetAppPath()
        {
            string file =
               System.Reflection.Assembly.GetExecutingAssembly().
               Location;

            // Location is the loaded assembly file's full path; GetDirectoryName strips the file
            // name, leaving its folder.
            return Path.GetDirectoryName(file);
        }
        /// <summary>
        /// 获取当前的平台类型，返回值对应 OSType（CE5 即 1）
        /// </summary>
        public static int GetPlatForm(){ return OSID; }
        /// <summary>
        /// Forwards the byte unchanged, with no range check against GetSlotCount.
        /// </summary>
        public static void ChangeToSlot(byte slot) { ChangeSlot(slot); }

        /// <summary>
        /// 获取底板支持的最大AP插槽数
        /// </summary>
        public static int GetSlotCount() { return GetMCUSlotCount();  }

        /// <summary>
        /// 操作系统当前运行时间计数
        /// </summary>
        public static int QueryPerformanceCounter(ref long count) { return QueryCounter(ref count); }
        /// <summary>
        /// 系统的时间频率计数
        /// </summary>
        public static int QueryPerformanceFrequency(ref long frequency) { return QueryFrequency(ref frequency); }

    }

}
