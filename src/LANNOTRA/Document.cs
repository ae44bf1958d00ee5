/*
 * Keeps up to eight slot configurations in configArr and moves them between memory and INI files.
 * AddSlotAutoConfigCmd first reloads the file so that the other slots come from disk, then
 * replaces one slot in memory; SaveSlotAutoConfigCmd must be called afterwards to write it. A null
 * array entry means the slot has no configuration. LoadModuleINI separately looks up a module ID
 * in Module.ini in the application path.
 */
using System;
using System.Collections;
using System.IO;

namespace LANNOTRA
{
    /// <summary>
    /// 8 个底板插槽的配置表、自动配置文件与模块数据文件
    /// 自动配置文件每个插槽一段 [SlotN]：ID，CmdCount 与 CmdJ，DescrNameCount 与 DescrNameJ，DescrCount 与 DescrJ（空值不写）
    /// </summary>
    public static class Document
    {
        /// <summary>
        /// Shared by every method here; slot indexes must be 0 to 7.
        /// </summary>
        public static AutoConfigStruct[] configArr = new AutoConfigStruct[8];

        private const string ModuleFile = "Module.ini";

        public static void Init()
        {
            configArr = new AutoConfigStruct[8];
        }

        /// <summary>
        /// 设置插槽的配置；文件中其它插槽的配置保留
        /// </summary>
        public static void AddSlotAutoConfigCmd(string file, short slot, string id, ArrayList commands, ArrayList names, ArrayList descriptions)
        {
            // If the file is missing, configArr is left as it is, so slots already in memory
            // survive; otherwise it is replaced by the file's contents.
            LoadAutoConfigCmd(file);

            AutoConfigStruct ac = new AutoConfigStruct();
            ac.ID = id;
            // AddRange copies the elements, so later changes to the caller's lists do not reach
            // configArr.
            ac.ConfigCmd.AddRange(commands);
            ac.ConfigDescrName.AddRange(names);
            ac.ConfigDescr.AddRange(descriptions);
            configArr[slot] = ac;
        }

        /// <summary>
        /// 把有配置的插槽写入 name + ".ini"
        /// </summary>
        public static void SaveSlotAutoConfigCmd(string name)
        {
            string file = name + ".ini";
            // Deleting first keeps the sections of slots that are now null from lingering in the
            // rewritten file.
            File.Delete(file);
            INI ini = new INI(file, false);

            for (int slot = 0; slot < configArr.Length; slot++)
            {
                AutoConfigStruct ac = configArr[slot];
                if (ac == null) continue;

                string section = "Slot" + slot.ToString();
                ini.WriteINI(section, "ID", ac.ID);
                WriteList(ini, section, "Cmd", ac.ConfigCmd);
                WriteList(ini, section, "DescrName", ac.ConfigDescrName);
                WriteList(ini, section, "Descr", ac.ConfigDescr);
            }
            ini.Save(file);
        }

        /// <summary>
        /// 读取自动配置文件到 configArr；文件不存在时返回 false
        /// </summary>
        public static bool LoadAutoConfigCmd(string file)
        {
            if (!File.Exists(file)) return false;

            INI ini = new INI(file, false);
            // Clears all slots, so any slot without an ID key in the file ends up null.
            Init();

            for (int slot = 0; slot < configArr.Length; slot++)
            {
                string section = "Slot" + slot.ToString();
                string id = string.Empty;
                if (!ini.ReadINI(section, "ID", string.Empty, ref id)) continue;

                AutoConfigStruct ac = new AutoConfigStruct();
                ac.ID = id;
                ReadList(ini, section, "Cmd", ac.ConfigCmd);
                ReadList(ini, section, "DescrName", ac.ConfigDescrName);
                // Names are padded below to the command count. For example, three commands with
                // one name gain Cmd1 and Cmd2.
                ReadList(ini, section, "Descr", ac.ConfigDescr);

                //每个命令都要有名称
                for (int j = ac.ConfigDescrName.Count; j < ac.ConfigCmd.Count; j++)
                    ac.ConfigDescrName.Add("Cmd" + j.ToString());

                configArr[slot] = ac;
            }
            return true;
        }

        /// <summary>
        /// 从模块数据文件读取模块的插件名称空间、类名与通道数；文件中没有该 ID 时返回 false
        /// </summary>
        public static bool LoadModuleINI(string id, ref CIO io)
        {
            INI ini = new INI(Path.Combine(Platform.GetAppPath(), ModuleFile), false);
            string nameSpace = string.Empty;
            string className = string.Empty;
            string aiCh = string.Empty;

            // The module ID is the section name. Without a NameSpace key the ID counts as unknown
            // and io is left untouched. A non-numeric AICh makes Convert.ToInt16 throw.
            if (!ini.ReadINI(id, "NameSpace", string.Empty, ref nameSpace)) return false;
            ini.ReadINI(id, "Class", string.Empty, ref className);
            ini.ReadINI(id, "AICh", "0", ref aiCh);

            io.module.moduleNameSpace = nameSpace;
            io.module.moduleClass = className;
            io.module.aiCh = Convert.ToInt16(aiCh);
            return true;
        }

        private static void WriteList(INI ini, string section, string key, ArrayList list)
        {
            // The count is written even when empty values are skipped, so ReadList restores them
            // as empty strings at the same positions.
            ini.WriteINI(section, key + "Count", list.Count.ToString());
            for (int j = 0; j < list.Count; j++)
            {
                string val = (string)list[j];
                if (!string.IsNullOrEmpty(val)) ini.WriteINI(section, key + j.ToString(), val);
            }
        }

        private static void ReadList(INI ini, string section, string key, ArrayList list)
        {
            string count = "0";
            ini.ReadINI(section, key + "Count", "0", ref count);
            // A non-numeric count makes Convert.ToInt32 throw FormatException.
            for (int j = 0; j < Convert.ToInt32(count); j++)
            {
                string val = string.Empty;
                ini.ReadINI(section, key + j.ToString(), string.Empty, ref val);
                list.Add(val);
            }
        }
    }
}
