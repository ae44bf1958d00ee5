/*
 * Static publish points between the communication code and whoever subscribes. Callers invoke
 * Raise, FindIO, UpdateAddress or ConfigEvent, and each subscribed handler runs synchronously on
 * the caller's thread.
 */
namespace LANNOTRA
{
    /// <summary>
    /// 程序订阅的事件：消息、找到模块、地址变更、配置事件
    /// </summary>
    public static class EventCenter
    {
        public delegate void MessageEventHandler(string message, string title);
        public static event MessageEventHandler MessageEvent;

        public delegate void FindIOEventHandler(CIO io);
        public static event FindIOEventHandler FindIOEvent;

        public delegate void UpdateAddressEventHandler(byte address);
        public static event UpdateAddressEventHandler UpdateAddressEvent;

        public delegate void ConfigChangeEventHandler(int code, string message, string error);
        public static event ConfigChangeEventHandler ConfigChangeEvent;

        public static void Raise(string message, string title)
        {
            // The null check is needed because raising an event with no subscribers would throw
            // NullReferenceException.
            if (MessageEvent != null) MessageEvent(message, title);
        }

        public static void FindIO(CIO io)
        {
            if (FindIOEvent != null) FindIOEvent(io);
        }

        public static void UpdateAddress(byte address)
        {
            if (UpdateAddressEvent != null) UpdateAddressEvent(address);
        }

        public static void ConfigEvent(int code, string message, string error)
        {
            if (ConfigChangeEvent != null) ConfigChangeEvent(code, message, error);
        }
    }
}
