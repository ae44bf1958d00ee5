/*
 * Keeps the CIO objects found on one port in insertion order. Add returns the new count, so the
 * first module added returns 1.
 */
using System.Collections;

namespace LANNOTRA
{
    /// <summary>
    /// 一个通信口上找到的模块
    /// </summary>
    public class ClientInterface : CollectionBase
    {
        public short Add(CIO io)
        {
            base.List.Add(io);
            return (short)List.Count;
        }

        public CIO this[short index]
        {
            get
            {
                return (CIO)base.List[(int)index];
            }
        }
    }
}
