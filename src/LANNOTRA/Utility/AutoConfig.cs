/*
 * Scans the eight backplane slots over a serial port and runs each slot's startup configuration
 * commands. DoAutoConfiguration loads the per-slot setup through Document, reads each slot's
 * module ID through Protocol, and compares it with Document.configArr. For every slot whose ID
 * matches, it sends that slot's stored commands through IOAPI. Results go back into the shared
 * AutoConfigStruct objects as a slot status plus one status code per command. Subscribers to
 * AutoConfigEvent are notified once the port is closed.
 */
using System;
using System.Collections;


namespace LANNOTRA
{
    public static class AutoConfig
    {
        /// <summary>
        /// Serial port number for the backplane; DoAutoConfiguration opens and closes it and stamps
        /// it into each module's CIO, so set it before calling.
        /// </summary>
        public static short BackPlaneComport = 0;

        /// <summary>
        /// Slot status codes stored in AutoConfigStruct.SlotStatus; values 0 to 10 form one set,
        /// separate from the 128 and 129 codes below.
        /// </summary>
        public static readonly short SLOTOK = 0;			//no error
        public static readonly short SLOTEMPTY = 1;		//slot empty
        public static readonly short SLOTFIRM = 2;			//firmware control board module, not for configuration
        public static readonly short SLOTCMDERR = 3;		//command file fault
        public static readonly short SLOTCMDFORMATERR = 4;	//command string fault
        public static readonly short SLOTCMDFAIL = 5;		//command execute fail
        public static readonly short SLOTLOSTIO = 6;		//I/O module find but can not identify ID
        public static readonly short SLOTWRONGID = 7;		//the module find mismatch with the setup
        public static readonly short SLOTINITFAIL = 8;		//some command execute fail
        public static readonly short SLOTADDRESSERR = 9;	//address error
        public static readonly short SLOTCMDCNTERR = 10;	//command count error

        public static readonly short AUTODISABLE = 128;
        public static readonly short AUTOINITFAIL = 129;



        /// <summary>
        /// Per-command result codes written into AutoConfigStruct.CmdExecuteStatus, one per
        /// configuration command; CMDNOEXECUTE is the starting value for each.
        /// </summary>
        public static readonly short CMDOK = 0;				//OK
        public static readonly short CMDFAILED = 1;
        public static readonly short CMDNORESPONSE = 2;
        public static readonly short CMDNOEXECUTE = 3;
        public static readonly short CMDNOTSUPPORT = 4;
        public static readonly short CMDCHECKSUMERROR = 5;


        public delegate void AutoConfigEventHandler();

        /// <summary>
        /// Raised after the backplane port is closed, and only when the configuration file loaded;
        /// it is raised even if the port failed to open.
        /// </summary>
        public static event AutoConfigEventHandler AutoConfigEvent;



        public static short CheckStr(int slot, int cIndex, ref string cmd, ref string resStr,
    ref byte schk, ref byte slen, ref byte head, ref byte resp, ref byte warn)
        {
            short retVal = 0;

            return retVal;
        }

        /// <summary>
        /// Returns -1 for an empty file name; otherwise returns the last short produced by
        /// GetModuleName or doDCONCmd, not a summary of all slots.
        /// </summary>
        public static short DoAutoConfiguration(string configFile)
        {
            short retVal = 0;

            short slot = 0;
            string id = string.Empty;

            CIO thisCIO;

            if (configFile == string.Empty) return -1;

            if (Document.LoadAutoConfigCmd(configFile))
            {
                Console.WriteLine("backplane port {0}\n", BackPlaneComport);
                // If the port does not open, the slot scan is skipped but uart_Close and the event
                // still run.
                if (IOAPI.uart_Open(BackPlaneComport, 115200, 8, 0, 1) == 0)
                {
                    // Slots 0 to 7 index Document.configArr directly, so that array needs at least
                    // eight entries.
                    for (slot = 0; slot < 8; slot++)
                    {
                        thisCIO = new CIO();
                        id = string.Empty;

                        // Switches the backplane to this slot before querying it, so the name
                        // request reaches the right module.
                        Platform.ChangeToSlot((byte)slot);

                        // A nonzero return leaves id empty, which is handled the same as no module
                        // in the slot.
                        retVal = Protocol.GetModuleName(slot, ref thisCIO);
                        if (retVal == 0)
                        {
                          id = thisCIO.module.ID;
                        }
                        Console.WriteLine("scan ID = {0}\n", id);

                        // A slot with no configured entry gets a fresh AutoConfigStruct with no
                        // commands, so nothing is executed for it.
                        if (Document.configArr[slot] == null)
                        {
                            AutoConfigStruct ac = new AutoConfigStruct();

                            if (id == String.Empty)	//找不到I/O模块
                            {
                                ac.SlotStatus = SLOTOK;
                            }
                            else
                            {
                                ac.SlotStatus = SLOTEMPTY;
                            }

                            Document.configArr[slot] = ac;
                        }
                        else
                        {
                            // A configured slot with no readable module is marked SLOTLOSTIO, and
                            // its commands are skipped.
                            if (id == String.Empty)
                            {
                                Document.configArr[slot].SlotStatus = SLOTLOSTIO;
                                continue;
                            }

                            // The comparison is exact and case-sensitive, so the configured ID has
                            // to be in the same form the scan returns.
                            if ((Document.configArr[slot].ID) != id)//由于scan ioModule的格式是E-217，所以这边的config也要先转成E-217
                            {
                                Document.configArr[slot].SlotStatus = SLOTWRONGID;	//设置该插槽状态标志为“故障”
                                continue;
                            }

                            // Each call appends one CMDNOEXECUTE per command. ArrayList's indexer
                            // can only overwrite existing elements, so these placeholders must
                            // exist before CmdExecuteStatus[j] is assigned below.
                            short quantity = (short)Document.configArr[slot].ConfigCmd.Count;

                            //先将全部的cmds设置为没跑，因为接下来会在上层(tDCON.cs)一直用改List，所以需要初始化
                            for (int j = 0; j < quantity; j++)
                                Document.configArr[slot].CmdExecuteStatus.Add(CMDNOEXECUTE);

                            if (quantity > 0) //表示有cmd需要跑
                            {
                                //set config value
                                thisCIO.module.ID = id;
                                // These settings route doDCONCmd to this slot on the backplane
                                // port, using the DCON protocol, a 200 timeout and no checksum.
                                thisCIO.slotLocate = (byte)slot;
                                thisCIO.usePort = BackPlaneComport;//这个是Backplane的comport
                                thisCIO.useProtocol = (short)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON;
                                thisCIO.useTimeout = 200;
                                thisCIO.useChecksum = (short)Protocol.CheckSumType.eNon_CHECK_SUM;

                                Console.WriteLine("id = {0}", id);

                                for (int j = 0; j < quantity; j++)
                                {
                                    string tmpRecStr = string.Empty;
                                    short tmpRecLen = 0;
                                    short tmpChkSum = 0;

                                    string execution = string.Empty; ;//%ad
                                    string Debug = string.Empty; ;//X424ad

                                    // Commands must be at least five characters long, or the
                                    // Substring calls below throw.
                                    string cmd = (string)Document.configArr[slot].ConfigCmd[j];
                                    //调整cmd格式
                                    execution = Convert.ToChar(Convert.ToInt16(cmd.Substring(cmd.Length - 3, 2), 16)).ToString();
                                    // Trace for cmd "24ABCD0D0" (9 chars): "24" becomes '$', the
                                    // body Substring(2, 4) is "ABCD", so the command sent is
                                    // "$00ABCD"; the last three characters are not included in the
                                    // body.
                                    Debug = Convert.ToChar(Convert.ToInt16(cmd.Substring(0, 2), 16)).ToString()
                                        + "00" + cmd.Substring(2, cmd.Length - 5);//0X ＋ ＋ ad

                                    // Takes the description name at the same index, so
                                    // ConfigDescrName needs at least as many entries as ConfigCmd.
                                    CmdDebug tmpCmdDebug = new CmdDebug((string)Document.configArr[slot].ConfigDescrName[j]);

                                    retVal = IOAPI.doDCONCmd(thisCIO, tmpCmdDebug, ref tmpRecLen, Debug, ref tmpRecStr, ref tmpChkSum);

                                    Console.WriteLine("slot[{0}] cmd{1}= {2} cmd={3}rec={4}",
                                                        slot, j, cmd, Debug, tmpRecStr);

                                    //for debug
                                    Document.configArr[slot].DebugCmd.Add(Debug);
                                    Document.configArr[slot].DebugRec.Add(tmpRecStr);

                                    switch (retVal)
                                    {
                                        case 0:	//success
                                            // Success requires a reply that is neither a leading
                                            // '?' nor a bare "!"; for example "!01" counts as
                                            // CMDOK. An empty reply makes Substring throw.
                                            if (tmpRecStr.Substring(0, 1) == "?")
                                                Document.configArr[slot].CmdExecuteStatus[j] = CMDFAILED;
                                            else
                                                if ((tmpRecStr.Substring(0, 1) == "!") && (tmpRecStr.Length == 1))
                                                    Document.configArr[slot].CmdExecuteStatus[j] = CMDFAILED;
                                                else
                                                    Document.configArr[slot].CmdExecuteStatus[j] = CMDOK;
                                            break;

                                        case 12:
                                            Document.configArr[slot].CmdExecuteStatus[j] = CMDFAILED;	//different between (retVal) and (cmd received)
                                            break;

                                        case 15:
                                            Document.configArr[slot].CmdExecuteStatus[j] = CMDNORESPONSE;	//timeout
                                            break;

                                        case 17:
                                            Document.configArr[slot].CmdExecuteStatus[j] = CMDCHECKSUMERROR;
                                            break;

                                        // A return of 16, or any code not listed here, leaves the
                                        // entry at CMDNOEXECUTE.
                                        case 16:
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
                IOAPI.uart_Close(BackPlaneComport);

                if (AutoConfigEvent != null) AutoConfigEvent();
            }
            else
            {
                Console.WriteLine("Can not find {0}\n", configFile);
            }

            return retVal;
        }
    }

    //===============

    public class AutoConfigStruct
    {
        /// <summary>
        /// Compared with the scanned module ID to decide between SLOTWRONGID and running the
        /// commands.
        /// </summary>
        public string ID = string.Empty;
        public short SlotStatus = 0;									//(1) no I/O module  exist or wrong module otherwise 0: ok
        public ArrayList ConfigCmd = new ArrayList();					//(2) Command to executed .(启动前需要的配置)
        public ArrayList DebugCmd = new ArrayList();					//(3) Debug use ,save used executed command
        public ArrayList DebugRec = new ArrayList();					//(4) Debug use ,save returned string to command (3)
        /// <summary>
        /// Filled by DoAutoConfiguration with one code per ConfigCmd entry, in the same order.
        /// </summary>
        public ArrayList CmdExecuteStatus = new ArrayList();		//(5) Executed status,correspondending to command index
        public ArrayList ConfigDescrName = new ArrayList();		//(6) config command description
        public ArrayList ConfigDescr = new ArrayList();			//(7) config command description
    }
}
