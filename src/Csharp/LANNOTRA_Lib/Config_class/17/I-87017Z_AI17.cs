/*
 * Holds the configuration of one analog-input module and moves it between the module, the
 * in-memory state and a saved auto-configuration entry. Every setting has an applied value (use*)
 * and a pending value (tmp*). Property getters return the applied value, and setters only stage
 * the pending one. UpdateModuleConfig sends the pending values to the module when online, or
 * simply adopts them when offline. The constructor seeds both sets from the CIO link, from a saved
 * slot entry in Document.configArr when offline, or from per-model defaults, and it fills
 * writeList with command strings that the Get and Set methods keep rewriting. Models are told
 * apart only by substrings of the module ID, such as "17Z", "17D", "C", "ML", "E5" and "A5".
 */
using System;
using IOModule;
using System.Collections;
using System.Reflection;

namespace LANNOTRA
{
    /// <summary>
    /// Each instance is bound to one CIO link and its module. The module ID is read from
    /// gIO.module.ID on every call rather than cached. Several methods write gIO.module.aiCh, so
    /// the channel count seen by other code follows the last single-ended or differential setting
    /// applied here.
    /// </summary>
    public class Config_AI17
    {
        /// <summary>
        /// Filled by the constructor from the executing assembly's name and version and from
        /// LANNOTRA.Protocol.GetVersion, so these three describe this library rather than the
        /// module.
        /// </summary>
        public string assemName = string.Empty;
        public string assemVer = string.Empty;
        public string protoVer = string.Empty;

        private const int MODULE_PROTOCOL = 0x03;
        private const int MODULE_CONFIG = 0x00;
        private const int CHANNEL_ENABLE_STATUS = 0x01;
        private const int MODBUS_ADDRESS = 0x07;

        private const int GETMODULE_PROTOCOL = 0x03;
        private const int GETMODULE_CONFIG = 0x00;
        private const int GETCHANNEL_ENABLE_STATUS = 0x01;

        /// <summary>
        /// Link to the module, shared with the caller; this class writes gIO.module.aiCh through
        /// it.
        /// </summary>
        private CIO gIO;
        /// <summary>
        /// Saved configuration for this slot. It is copied from Document.configArr only when
        /// offline and when the saved ID equals the module ID. The constructor parses its ConfigCmd
        /// strings by fixed character positions.
        /// </summary>
        private AutoConfigStruct offlineConfig = new AutoConfigStruct();

        /// <summary>
        /// Per-channel type codes, used by ReadAI and by the channel-range entries only for 17Z and
        /// 17D modules. The constructor sizes it to 20, 16 or 8, so the largest single-ended
        /// channel count still fits.
        /// </summary>
        private byte[] useChTypeCode;

        /// <summary>
        /// Applied settings, which the property getters return. The constructor, GetConfig,
        /// UpdateModuleConfig and the Get/Set methods update them.
        /// </summary>
        private byte useNetAddress = 0x01;
        private byte useTypeCode = 0x08;
        private byte useBaudrate = 0x0A;
        private byte useChecksum = 0x00;
        private byte useDataFormat = 0x00;
        private byte useFastMode = 0x00;
        private byte useInputFilter = 0x00;
        private byte useSingleEndedMode = 0x00;
        private byte useProtocol = 0x00;
        private bool useSoftWDT = false;

        /// <summary>
        /// Pending watchdog choice, staged through EnableSoftWDT. UpdateModuleConfig writes it to
        /// modules with firmware from 0xC104 whose ID contains 7017.
        /// </summary>
        private bool tmpSoftWDT = false;
        private bool parityChanged = false;
        private byte useParity = 0x00;
        private byte useDataBit = 8;
        private byte useStopBit = 1;
        private float useDelayTime = 0.0F;
        private byte supportedProtocol = 0x00;

        /// <summary>
        /// Pending settings written by the property setters. The constructor and GetConfig copy
        /// each applied value that UpdateModuleConfig compares into its pending twin. As a result,
        /// UpdateModuleConfig sends nothing until a setter has changed one of them.
        /// </summary>
        private byte tmpNetAddress = 0x01;
        private byte tmpBaudrate = 0x0A;
        private byte tmpChecksum = 0x00;
        private byte tmpProtocol = 0x00;
        private byte tmpParity = 0x00;
        private byte tmpDataBit = 8;
        private byte tmpStopBit = 1;
        private float tmpDelayTime = 0.0F;
        private byte tmpTypeCode = 0x08;
        private byte tmpDataFormat = 0x00;
        private byte tmpFastMode = 0x00;
        private byte tmpInputFilter = 0x00;
        private byte tmpSingleEndedMode = 0x00;
        /// <summary>
        /// True when no module is attached. Every method then works on the stored values only,
        /// except SetDelayTime and GetDelayTime, which always call the protocol.
        /// </summary>
        private bool OffLineFlag = false;

        /// <summary>
        /// Channel enable mask with one bit per channel, starting at bit 0; for example, 0x03FF
        /// enables channels 0 to 9.
        /// </summary>
        private uint useChannelStatus = 0x00;
        private uint tmpChannelStatus = 0x00;

        /// <summary>
        /// configList and descrList are appended together by UpdateAutoConfigCmd, so index n of one
        /// names the setting that index n of the other describes.
        /// </summary>
        private ArrayList configList = new ArrayList();
        private ArrayList descrList = new ArrayList();
        /// <summary>
        /// Command strings saved with the slot when offline. For 17Z and 17D modules, index 0 is
        /// the module configuration, 1 the single-ended mode, 2 the channel mask, and 3 onward one
        /// entry per channel. For other models, index 0 is the configuration and 1 the channel
        /// mask. The index-based rewrites below rely on this layout.
        /// </summary>
        private ArrayList writeList = new ArrayList();

        private ArrayList typeCodeList = new ArrayList();

        /// <summary>
        /// Copies the link's communication settings and sizes the type-code array by model. It then
        /// loads applied and pending values from a matching saved slot entry when offline, or from
        /// per-model defaults otherwise, and finally builds writeList.
        /// </summary>
        public Config_AI17(CIO io, bool ifOffline)
        {

            Assembly thisAssem = Assembly.GetExecutingAssembly();
            AssemblyName name = thisAssem.GetName();
            assemName = name.Name;
            assemVer = name.Version.ToString();
            protoVer = LANNOTRA.Protocol.GetVersion();

            try
            {
                // Each applied value is copied into its pending twin straight away, so no setting
                // counts as changed before a setter is used.
                this.useProtocol = (byte)io.useProtocol;
                this.tmpProtocol = useProtocol;
                this.useNetAddress = (byte)io.netAddress;
                this.tmpNetAddress = useNetAddress;
                this.useBaudrate = (byte)io.useBaudrate;
                this.tmpBaudrate = useBaudrate;
                this.useParity = (byte)io.useParity;
                this.tmpParity = useParity;
                this.useDataBit = (byte)io.useDataBit;
                this.useStopBit = (byte)io.useStopBit;
                this.tmpStopBit = useStopBit;
                this.gIO = io;

                this.OffLineFlag = ifOffline;


                int i;
                string configCmd, tmpString;
                byte transmissionReg;


                // 17Z is tested before 17D. The sizes match the single-ended channel counts of 20
                // and 16 set further down, and 8 covers every other model.
                if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                    this.useChTypeCode = new byte[20];
                else if (this.gIO.module.ID.IndexOf("17D") >= 0)
                    this.useChTypeCode = new byte[16];
                else
                    this.useChTypeCode = new byte[8];



                if (OffLineFlag)
                {

                    // A saved entry is used only if it exists for this slot and was saved for the
                    // same module ID; otherwise the defaults below apply.
                    if (Document.configArr[gIO.slotLocate] != null)
                    {
                        if (Document.configArr[gIO.slotLocate].ID == gIO.module.ID)
                        {
                            offlineConfig = Document.configArr[gIO.slotLocate];

                            // 17Z and 17D modules keep ranges per channel, so the module-wide type
                            // code is set to 0 and the ranges come from the per-channel entries.
                            if (this.gIO.module.ID.IndexOf("17Z") >= 0 || this.gIO.module.ID.IndexOf("17D") >= 0)
                            {
                                this.useTypeCode = 0x00;
                                this.tmpTypeCode = this.useTypeCode;

                                // ConfigCmd[1] has the layout of writeList[1], so for "40S021F"
                                // the character at index 3 is the mode digit, here 0.
                                useSingleEndedMode = Convert.ToByte(((string)offlineConfig.ConfigCmd[1])
                                                                    .Substring(3, 1), 16);

                                if (useSingleEndedMode == 0) //Differential
                                {

                                    if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                                        gIO.module.aiCh = 10;
                                    else
                                        gIO.module.aiCh = 8;

                                    // The mask width follows the channel count. In differential
                                    // mode, 17Z uses 4 hex digits for 10 channels (for example,
                                    // "24503FF21F" gives 0x03FF) and 17D uses 2 for 8 channels.
                                    useChannelStatus = Convert.ToUInt32(((string)offlineConfig.ConfigCmd[2])
                                                                        .Substring(3, this.gIO.module.ID.IndexOf("17Z") >= 0 ? 4 : 2), 16);
                                    tmpChannelStatus = useChannelStatus;

                                    for (i = 0; i < gIO.module.aiCh; i++)
                                    {
                                        // Channel i is at ConfigCmd[3 + i], and the two hex digits
                                        // after 'R' are its type code, so "247C00R0821F" gives
                                        // 0x08.
                                        configCmd = (string)offlineConfig.ConfigCmd[3 + i];
                                        useChTypeCode[i] = Convert.ToByte(configCmd.Substring(configCmd.IndexOf('R') + 1, 2), 16);

                                    }
                                }
                                else
                                {

                                    // Single-ended mode doubles the channel count, to 20 for 17Z
                                    // and 16 otherwise, so the saved mask is read with 6 or 4 hex
                                    // digits.
                                    if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                                        gIO.module.aiCh = 20;
                                    else
                                        gIO.module.aiCh = 16;

                                    useChannelStatus = Convert.ToUInt32(((string)offlineConfig.ConfigCmd[2]).Substring(3, this.gIO.module.ID.IndexOf("17Z") >= 0 ? 6 : 4), 16);
                                    tmpChannelStatus = useChannelStatus;

                                    for (i = 0; i < gIO.module.aiCh; i++)
                                    {
                                        configCmd = (string)offlineConfig.ConfigCmd[3 + i];
                                        useChTypeCode[i] = Convert.ToByte(configCmd.Substring(configCmd.IndexOf('R') + 1, 2), 16);
                                    }
                                }

                            }
                            else
                            {
                                // For other models, characters 4-5 of ConfigCmd[0] hold the type
                                // code. This matches the writeList[0] layout of "25" + slot + type
                                // + baud rate + transmission register + "21F"; for "2501080A0021F"
                                // that gives 0x08. The mask is the two digits after "245" in
                                // ConfigCmd[1].
                                this.useTypeCode = Convert.ToByte(((string)offlineConfig.ConfigCmd[0]).Substring(4, 2), 16);
                                this.tmpTypeCode = this.useTypeCode;
                                this.useChannelStatus = Convert.ToUInt32(((string)offlineConfig.ConfigCmd[1]).Substring(3, 2), 16);
                                this.tmpChannelStatus = this.useChannelStatus;
                            }


                            // Characters 8-9 of ConfigCmd[0] are the transmission register. Bits
                            // 0-1 are the data format, bit 5 fast mode, bit 6 checksum and bit 7
                            // input filter. For example, 0xC1 gives format 1, fast mode 0,
                            // checksum 1 and filter 1.
                            transmissionReg = Convert.ToByte(((string)offlineConfig.ConfigCmd[0]).Substring(8, 2), 16);
                            this.useChecksum = (byte)((transmissionReg & 0x40) >> 6);
                            this.tmpChecksum = this.useChecksum;

                            this.useDataFormat = (byte)(transmissionReg & 0x03);
                            this.tmpDataFormat = this.useDataFormat;

                            this.useFastMode = (byte)((transmissionReg & 0x20) >> 5);
                            this.tmpFastMode = this.useFastMode;

                            this.useInputFilter = (byte)((transmissionReg & 0x80) >> 7);
                            this.tmpInputFilter = this.useInputFilter;

                        }
                        else
                        {
                            // The saved entry belongs to another module ID, so defaults apply. A
                            // zero register leaves checksum, data format, fast mode and filter all
                            // at 0.
                            transmissionReg = 0x00;

                            this.useChecksum = (byte)((transmissionReg & 0x40) >> 6);
                            this.tmpChecksum = this.useChecksum;

                            this.useDataFormat = (byte)(transmissionReg & 0x03);
                            this.tmpDataFormat = this.useDataFormat;

                            this.useFastMode = (byte)((transmissionReg & 0x20) >> 5);
                            this.tmpFastMode = this.useFastMode;

                            this.useInputFilter = (byte)((transmissionReg & 0x80) >> 7);
                            this.tmpInputFilter = this.useInputFilter;

                            // Default 17Z/17D setup: differential mode with every channel enabled
                            // (0x03FF for 10 channels, 0x00FF for 8) and type code 0x08 on each
                            // channel.
                            if (this.gIO.module.ID.IndexOf("17Z") >= 0 || this.gIO.module.ID.IndexOf("17D") >= 0)
                            {
                                this.useSingleEndedMode = 0x00;

                                if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                                {
                                    this.gIO.module.aiCh = 10;
                                    this.useChannelStatus = 0x03FF;
                                }
                                else
                                {
                                    this.gIO.module.aiCh = 8;
                                    this.useChannelStatus = 0x00FF;
                                }

                                this.useTypeCode = 0x00;
                                this.tmpTypeCode = this.useTypeCode;

                                for (i = 0; i < gIO.module.aiCh; i++)
                                {
                                    useChTypeCode[i] = 0x08;
                                }

                            }
                            else
                            {
                                useChannelStatus = 0x00FF;
                                // These branches are tested in order, so an ID containing "C" gets
                                // 0x0D even if it also contains "ML", "E5" or "A5". The 0x00FF
                                // mask enables 8 channels.
                                if (this.gIO.module.ID.IndexOf("C") >= 0)
                                {
                                    this.useTypeCode = 0x0D;
                                    this.tmpTypeCode = this.useTypeCode;
                                }
                                else if (this.gIO.module.ID.IndexOf("ML") >= 0 || this.gIO.module.ID.IndexOf("E5") >= 0)
                                {
                                    this.useTypeCode = 0x1B;
                                    this.tmpTypeCode = this.useTypeCode;
                                }
                                else if (this.gIO.module.ID.IndexOf("A5") >= 0)
                                {
                                    this.useTypeCode = 0x1B;
                                    this.tmpTypeCode = this.useTypeCode;
                                }
                                else
                                {
                                    this.useTypeCode = 0x08;
                                    this.tmpTypeCode = this.useTypeCode;
                                }

                            }
                            // Brings the pending mask in line with the default chosen above.
                            this.tmpChannelStatus = this.useChannelStatus;
                        }

                    }
                    else
                    {
                        // No saved entry exists for this slot. The same defaults apply as for a
                        // mismatched ID, with 17Z and 17D handled as separate branches.
                        transmissionReg = 0x00;

                        this.useChecksum = (byte)((transmissionReg & 0x40) >> 6);
                        this.tmpChecksum = this.useChecksum;

                        this.useDataFormat = (byte)(transmissionReg & 0x03);
                        this.tmpDataFormat = this.useDataFormat;

                        this.useFastMode = (byte)((transmissionReg & 0x20) >> 5);
                        this.tmpFastMode = this.useFastMode;

                        this.useInputFilter = (byte)((transmissionReg & 0x80) >> 7);
                        this.tmpInputFilter = this.useInputFilter;

                        if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                        {
                            this.useSingleEndedMode = 0x00;
                            this.gIO.module.aiCh = 10;
                            this.useChannelStatus = 0x03FF;
                            this.useTypeCode = 0x00;
                            this.tmpTypeCode = this.useTypeCode;

                            for (i = 0; i < gIO.module.aiCh; i++)
                            {
                                useChTypeCode[i] = 0x08;
                            }

                        }
                        else if (this.gIO.module.ID.IndexOf("17D") >= 0)
                        {
                            this.useSingleEndedMode = 0x00;
                            this.gIO.module.aiCh = 8;
                            this.useChannelStatus = 0x00FF;
                            this.useTypeCode = 0x00;
                            this.tmpTypeCode = this.useTypeCode;

                            for (i = 0; i < gIO.module.aiCh; i++)
                            {
                                useChTypeCode[i] = 0x08;
                            }
                        }
                        else
                        {
                            useChannelStatus = 0x00FF;
                            if (this.gIO.module.ID.IndexOf("C") >= 0)
                            {
                                this.useTypeCode = 0x0D;
                                this.tmpTypeCode = this.useTypeCode;
                            }
                            else if (this.gIO.module.ID.IndexOf("ML") >= 0 || this.gIO.module.ID.IndexOf("E5") >= 0)
                            {
                                this.useTypeCode = 0x1B;
                                this.tmpTypeCode = this.useTypeCode;
                            }
                            else if (this.gIO.module.ID.IndexOf("A5") >= 0)
                            {
                                this.useTypeCode = 0x1B;
                                this.tmpTypeCode = this.useTypeCode;
                            }
                            else
                            {
                                this.useTypeCode = 0x08;
                                this.tmpTypeCode = this.useTypeCode;
                            }
                        }
                        this.tmpChannelStatus = this.useChannelStatus;
                    }
                }
                else
                {
                    // Online, the constructor only sets these defaults. GetConfig,
                    // GetChannelStatus, GetChTypeCode and GetSingleMode read the actual values
                    // from the module.
                    transmissionReg = 0x00;


                    this.useChecksum = (byte)((transmissionReg & 0x40) >> 6);
                    this.tmpChecksum = this.useChecksum;

                    this.useDataFormat = (byte)(transmissionReg & 0x03);
                    this.tmpDataFormat = this.useDataFormat;

                    this.useFastMode = (byte)((transmissionReg & 0x20) >> 5);
                    this.tmpFastMode = this.useFastMode;

                    this.useInputFilter = (byte)((transmissionReg & 0x80) >> 7);
                    this.tmpInputFilter = this.useInputFilter;

                    if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                    {
                        this.useSingleEndedMode = 0x00;
                        this.gIO.module.aiCh = 10;
                        this.useChannelStatus = 0x03FF;
                        this.useTypeCode = 0x00;
                        this.tmpTypeCode = this.useTypeCode;

                        for (i = 0; i < gIO.module.aiCh; i++)
                        {
                            useChTypeCode[i] = 0x08;
                        }

                    }
                    else if (this.gIO.module.ID.IndexOf("17D") >= 0)
                    {
                        this.useSingleEndedMode = 0x00;
                        this.gIO.module.aiCh = 8;
                        this.useChannelStatus = 0x00FF;
                        this.useTypeCode = 0x00;
                        this.tmpTypeCode = this.useTypeCode;

                        for (i = 0; i < gIO.module.aiCh; i++)
                        {
                            useChTypeCode[i] = 0x08;
                        }
                    }
                    else
                    {
                        useChannelStatus = 0x00FF;
                        if (this.gIO.module.ID.IndexOf("C") >= 0)
                        {
                            this.useTypeCode = 0x0D;
                            this.tmpTypeCode = this.useTypeCode;
                        }
                        else if (this.gIO.module.ID.IndexOf("ML") >= 0 || this.gIO.module.ID.IndexOf("E5") >= 0)
                        {
                            this.useTypeCode = 0x1B;
                            this.tmpTypeCode = this.useTypeCode;
                        }
                        else if (this.gIO.module.ID.IndexOf("A5") >= 0)
                        {
                            this.useTypeCode = 0x1B;
                            this.tmpTypeCode = this.useTypeCode;
                        }
                        else
                        {
                            this.useTypeCode = 0x08;
                            this.tmpTypeCode = this.useTypeCode;
                        }
                    }
                    this.tmpChannelStatus = this.useChannelStatus;
                }


                // writeList starts from fixed default commands for the model, even when a saved
                // entry was loaded above; the Get and Set methods below replace its entries as
                // they run. The first entry carries slot field 01 until GetConfig (offline) or
                // UpdateModuleConfig rewrites it with slotLocate + 2.
                tmpString = io.module.ID;

                if (tmpString.IndexOf("17Z") >= 0)
                {

                    // 17Z defaults: configuration, differential mode, mask 03FF, and type code 08
                    // for all 20 channel indexes from 00 to 13 hex. This means writeList[3 + i]
                    // exists for every single-ended channel.
                    writeList.Add("2501000A0021F");
                    writeList.Add("40S021F");
                    writeList.Add("24503FF21F");
                    writeList.Add("247C00R0821F");
                    writeList.Add("247C01R0821F");
                    writeList.Add("247C02R0821F");
                    writeList.Add("247C03R0821F");
                    writeList.Add("247C04R0821F");
                    writeList.Add("247C05R0821F");
                    writeList.Add("247C06R0821F");
                    writeList.Add("247C07R0821F");
                    writeList.Add("247C08R0821F");
                    writeList.Add("247C09R0821F");
                    writeList.Add("247C0AR0821F");
                    writeList.Add("247C0BR0821F");
                    writeList.Add("247C0CR0821F");
                    writeList.Add("247C0DR0821F");
                    writeList.Add("247C0ER0821F");
                    writeList.Add("247C0FR0821F");
                    writeList.Add("247C10R0821F");
                    writeList.Add("247C11R0821F");
                    writeList.Add("247C12R0821F");
                    writeList.Add("247C13R0821F");
                }
                else
                {
                    if (tmpString.IndexOf("17D") >= 0)
                    {
                        // 17D defaults: mask FF and 16 channel entries, 00 to 0F.
                        writeList.Add("2501000A0021F");
                        writeList.Add("40S021F");
                        writeList.Add("245FF21F");

                        writeList.Add("247C00R0821F");
                        writeList.Add("247C01R0821F");
                        writeList.Add("247C02R0821F");
                        writeList.Add("247C03R0821F");
                        writeList.Add("247C04R0821F");
                        writeList.Add("247C05R0821F");
                        writeList.Add("247C06R0821F");
                        writeList.Add("247C07R0821F");
                        writeList.Add("247C08R0821F");
                        writeList.Add("247C09R0821F");
                        writeList.Add("247C0AR0821F");
                        writeList.Add("247C0BR0821F");
                        writeList.Add("247C0CR0821F");
                        writeList.Add("247C0DR0821F");
                        writeList.Add("247C0ER0821F");
                        writeList.Add("247C0FR0821F");
                    }
                    else
                    {

                        // Other models have only a configuration entry and a mask entry at index
                        // 1. The configuration's type code is chosen by the same ID order as
                        // above.
                        if (tmpString.IndexOf("C") >= 0)
                        {
                            writeList.Add("25010D0A0021F");
                        }
                        else if (tmpString.IndexOf("ML") >= 0 || tmpString.IndexOf("E5") >= 0)
                        {
                            writeList.Add("25011B0A0021F");
                        }
                        else if (tmpString.IndexOf("A5") >= 0)
                        {
                            writeList.Add("25011B0A0021F");
                        }
                        else
                        {
                            writeList.Add("2501080A0021F");
                        }

                        writeList.Add("245FF21F");
                    }
                }



            }
            catch (Exception x)
            {
                // Errors are reported rather than rethrown, so the caller still gets an object
                // even if parsing a saved entry failed part way, with later fields left at their
                // initialisers.
                EventCenter.Raise(x.Message, "Init Lib Failed");
            }
        }

        /// <summary>
        /// Returns the channel mask in channelStatus and passes it, the current aiCh and bitArr to
        /// Protocol.toBinary. Online, the mask is read from the module and adopted only when
        /// errCode is 0; offline, the stored mask is returned. In both cases, the mask entry of
        /// writeList is rebuilt from the applied mask.
        /// </summary>
        public short GetChannelStatus(ref uint channelStatus, byte[] bitArr)
        {
            short errCode = 0;
            CmdDebug tmpDebug = new CmdDebug("GetChannelStatus");

            try
            {
                if (!OffLineFlag)
                {
                    errCode = Protocol.GetChannelStatus(gIO, ref tmpDebug, ref channelStatus);
                    if (errCode == 0)
                    {
                        useChannelStatus = channelStatus;
                    }

                }
                else
                {
                    channelStatus = useChannelStatus;
                }

                // The hex width follows the mode: 17Z uses 4 digits in differential mode and 6 in
                // single-ended, 17D uses 2 and 4. For example, 0x03FF on a differential 17Z
                // becomes "24503FF21F". Other models keep the mask at writeList[1].
                if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                {
                    if (useSingleEndedMode == 0)
                        writeList[2] = string.Format("245{0:X4}21F", useChannelStatus);
                    else
                        writeList[2] = string.Format("245{0:X6}21F", useChannelStatus);

                }
                else
                {
                    if (this.gIO.module.ID.IndexOf("17D") >= 0)
                    {
                        if (useSingleEndedMode == 0)
                            writeList[2] = string.Format("245{0:X2}21F", useChannelStatus);
                        else
                            writeList[2] = string.Format("245{0:X4}21F", useChannelStatus);
                    }
                    else
                        writeList[1] = string.Format("245{0:X2}21F", useChannelStatus);
                }

                // This runs even if the read failed, using whatever channelStatus holds by then.
                Protocol.toBinary(channelStatus, gIO.module.aiCh, bitArr);
            }
            catch (Exception x)
            {
                EventCenter.Raise(x.Message, "Exception at GetChannelStatus");
            }

            return errCode;

        }

        /// <summary>
        /// Online, the mask is sent to the module and adopted only on success; offline, it is
        /// adopted directly. The writeList mask entry is then rebuilt from the applied mask with
        /// the same widths as GetChannelStatus, so a failed write leaves the old mask there.
        /// Returns the protocol error code, or 0 when offline.
        /// </summary>
        public short SetChannelStatus(uint channelStatus)
        {

            short errCode = 0;
            CmdDebug tmpDebug = new CmdDebug("SetChannelStatus");

            try
            {
                if (!OffLineFlag)
                {
                    errCode = Protocol.SetChannelStatus(gIO, ref tmpDebug, channelStatus);
                    if (errCode == 0)
                        useChannelStatus = channelStatus;
                }
                else
                {
                    useChannelStatus = channelStatus;
                }


                if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                {
                    if (useSingleEndedMode == 0)
                        writeList[2] = string.Format("245{0:X4}21F", useChannelStatus);
                    else
                        writeList[2] = string.Format("245{0:X6}21F", useChannelStatus);

                }
                else
                {
                    if (this.gIO.module.ID.IndexOf("17D") >= 0)
                    {
                        if (useSingleEndedMode == 0)
                            writeList[2] = string.Format("245{0:X2}21F", useChannelStatus);
                        else
                            writeList[2] = string.Format("245{0:X4}21F", useChannelStatus);
                    }
                    else
                        writeList[1] = string.Format("245{0:X2}21F", useChannelStatus);
                }
            }
            catch (Exception x)
            {
                EventCenter.Raise(x.Message, "Exception at SetChannelStatus");
            }

            return errCode;

        }

        /// <summary>
        /// Reads one channel as a float and a short value. 17D and 17Z modules decode with that
        /// channel's own type code, and other models with the module-wide code; both use the
        /// applied data format. For 17D and 17Z, chIndex must be below the length of useChTypeCode.
        /// Unlike most methods here, it has no try/catch, so exceptions reach the caller. Offline,
        /// both outputs are 0.
        /// </summary>
        public short ReadAI(short chIndex, ref float aiFVal, ref short aiHVal)
        {
            short errCode = 0;
            CmdDebug tmpDebug = new CmdDebug("ReadAI");

            if (!OffLineFlag)
            {
                if (this.gIO.module.ID.IndexOf("17D") >= 0 || this.gIO.module.ID.IndexOf("17Z") >= 0)
                {
                    errCode = AIProtocol.ReadAI(gIO, ref tmpDebug, chIndex, useDataFormat, useChTypeCode[chIndex], ref aiFVal, ref aiHVal);
                }
                else
                {
                    errCode = AIProtocol.ReadAI(gIO, ref tmpDebug, chIndex, useDataFormat, useTypeCode, ref aiFVal, ref aiHVal);
                }
            }
            else
            {
                aiHVal = 0;
                aiFVal = 0;
            }

            return errCode; // 0 : OK

        }

        /// <summary>
        /// Appends name/description pairs describing the applied values: ID, firmware,
        /// communication, module configuration, mode and per-channel ranges (both for 17Z/17D
        /// only), and channel mask. Offline, it then stores these with writeList for this slot and
        /// saves them; online, it only fills the lists. The lists are appended to on each call and
        /// are not cleared here.
        /// </summary>
        public void UpdateAutoConfigCmd()
        {
            try
            {


                configList.Add("ID");
                descrList.Add(this.gIO.module.ID);

                configList.Add("Firmware");
                descrList.Add(this.gIO.module.Firmware);

                configList.Add("MODULE_COMMUNICATION");

                // The baud-rate and checksum indexes come from gIO, not from this class's applied
                // values. Each is used to index a lookup table in Var.
                descrList.Add(string.Format("Address({0:X2}) Baudrate({1}) Checksum({2})",
                                gIO.netAddress,
                                Var.BaudRateSelection[gIO.useBaudrate],
                                Var.checksumStr[gIO.useChecksum]));

                configList.Add("MODULE_CONFIG");
                descrList.Add(string.Format("TypeCode({0:02X}) FastMode({1}) InputFilter({2})", Var.gsRangeCode[this.useTypeCode], Var.fastModeStr[this.useFastMode], Var.filterStr[this.useInputFilter]));

                int i;

                if (this.gIO.module.ID.IndexOf("17Z") >= 0 || this.gIO.module.ID.IndexOf("17D") >= 0)
                {
                    configList.Add("SINGLE_DIFFERENTIAL");
                    // Only bit 0 of the mode selects the string, so any value maps to index 0 or
                    // 1.
                    descrList.Add(string.Format("Analog Input Singnal Type = {0}", Var.singleEndedString[this.useSingleEndedMode & 0x01]));
                }

                configList.Add("CHANNEL_ENABLE_STATUS");
                // The mask is written as plain hex with an "h" suffix; for example, 0x3FF gives
                // "3FFh".
                descrList.Add(string.Format("{0:X}h", this.useChannelStatus));

                if (this.gIO.module.ID.IndexOf("17Z") >= 0 || this.gIO.module.ID.IndexOf("17D") >= 0)
                {

                    // One entry per channel up to the current aiCh, with the index in hex; for
                    // example, channel 10 gives CHA_INPUT_RANGE and channel 16 gives
                    // CH10_INPUT_RANGE.
                    for (i = 0; i < gIO.module.aiCh; i++)
                    {
                        configList.Add("CH" + string.Format("{0:X1}", i) + "_INPUT_RANGE");
                        descrList.Add(Var.gsRangeCode[this.useChTypeCode[i]]);
                    }
                }

                if (OffLineFlag)
                {
                    // The slot entry is added under "AutoConfig_<port>.ini" and then saved by the
                    // base name "AutoConfig_<port>", both built from gIO.usePort.
                    Document.AddSlotAutoConfigCmd("AutoConfig_" + this.gIO.usePort.ToString() + ".ini", gIO.slotLocate,
                                                    this.gIO.module.ID, writeList, configList, descrList);
                    Document.SaveSlotAutoConfigCmd("AutoConfig_" + this.gIO.usePort.ToString());
                }


            }
            catch (Exception x)
            {
                EventCenter.Raise(x.Message, "Exception at UpdateAutoConfigCmd");
            }
        }

        /// <summary>
        /// Online, reads the module configuration into both the applied and the pending values.
        /// Offline, it only rebuilds writeList[0] from the applied values. Nothing is returned;
        /// exceptions go to EventCenter.Raise.
        /// </summary>
        public void GetConfig()
        {
            short errCode = 0;
            byte ModuleType = 0x00;
            byte baudrateReg = 0x00;
            byte TransmissionReg = 0x00;
            string moduleName = string.Empty;

            try
            {
                CmdDebug tmpDebug;

                if (!OffLineFlag)
                {
                    // With DCON, one reply returns the type code, baud register and transmission
                    // register. The values are adopted only if errCode is 0.
                    if (useProtocol == (byte)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON)
                    {
                        tmpDebug = new CmdDebug("GetModuleConfig");
                        errCode = Protocol.GetModuleConfig(gIO, ref tmpDebug, ref ModuleType, ref baudrateReg, ref TransmissionReg);

                        if (errCode == 0)
                        {
                            byte formatIndex = 0;

                            this.useTypeCode = ModuleType;
                            this.tmpTypeCode = this.useTypeCode;

                            // The baud register packs the baud code in bits 0-5 and a frame format
                            // in bits 6-7. For 0x8A, the code is 0x0A and the format index is 2,
                            // which gives even parity with one stop bit. UpdateModuleConfig builds
                            // the same byte back as baud rate + (formatIndex << 6).
                            this.useBaudrate = (byte)(baudrateReg & 0x3f);
                            this.tmpBaudrate = this.useBaudrate;

                            formatIndex = (byte)((baudrateReg & 0xc0) >> 6);

                            switch (formatIndex)
                            {
                                case 0: //Non
                                    useParity = 0;
                                    tmpParity = 0;
                                    useStopBit = 1;
                                    tmpStopBit = 1;
                                    break;

                                case 1: //Non
                                    useParity = 0;
                                    tmpParity = 0;
                                    useStopBit = 2;
                                    tmpStopBit = 2;
                                    break;

                                case 2: //Even
                                    useParity = 2;
                                    tmpParity = 2;
                                    useStopBit = 1;
                                    tmpStopBit = 1;
                                    break;

                                case 3: //Odd
                                    useParity = 1;
                                    tmpParity = 1;
                                    useStopBit = 1;
                                    tmpStopBit = 1;
                                    break;

                            }



                            // Uses the same bit layout as the constructor's saved-entry decode:
                            // format in bits 0-1, fast mode in bit 5, checksum in bit 6 and filter
                            // in bit 7.
                            this.useChecksum = (byte)((TransmissionReg & 0x40) >> 6);
                            this.tmpChecksum = this.useChecksum;

                            this.useDataFormat = (byte)(TransmissionReg & 0x03);
                            this.tmpDataFormat = this.useDataFormat;

                            this.useFastMode = (byte)((TransmissionReg & 0x20) >> 5);
                            this.tmpFastMode = this.useFastMode;

                            this.useInputFilter = (byte)((TransmissionReg & 0x80) >> 7);
                            this.tmpInputFilter = this.useInputFilter;
                        }


                    }
                    else
                    {
                        // Any other protocol reads the settings with separate commands. The
                        // module-wide type code is read only for IDs not containing 17Z, 87017D or
                        // 2017. The pending values are copied from whatever these calls leave in
                        // the applied fields.
                        if (ID.IndexOf("17Z") < 0 && ID.IndexOf("87017D") < 0 && ID.IndexOf("2017") < 0)
                        {
                            tmpDebug = new CmdDebug("GetModuleTypeCode");
                            Protocol.GetModuleTypeCode(gIO, ref tmpDebug, ref useTypeCode);
                            tmpTypeCode = useTypeCode;
                        }

                        // With firmware from 0xB209 and 17 in the ID, a reported string format of
                        // 0 maps to data format 0x02, and any other value maps to 0x00.
                        if (Firmware >= 0xB209 && ID.IndexOf("17") >= 0)
                        {
                            byte stringFormat = 0x00;
                            tmpDebug = new CmdDebug("GetModbusDataFormat");
                            Protocol.GetModbusDataFormat(gIO, ref tmpDebug, ref stringFormat);

                            if (stringFormat == 0)
                            {
                                useDataFormat = 0x02;
                                tmpDataFormat = useDataFormat;
                            }
                            else
                            {
                                useDataFormat = 0x00;
                                tmpDataFormat = useDataFormat;
                            }
                        }

                        tmpDebug = new CmdDebug("GetModuleFF");
                        Protocol.GetModuleFF(gIO, ref tmpDebug, ref useInputFilter, ref useFastMode);
                        tmpInputFilter = useInputFilter;
                        tmpFastMode = useFastMode;

                    }

                    // For both protocols, the watchdog status is read when firmware is from 0xC104
                    // and 7017 is in the ID. A reply of 1 means enabled; anything else, including
                    // a read that leaves temp at 0, means disabled.
                    if (Firmware >= 0xC104 && ID.IndexOf("7017") >= 0)
                    {
                        short temp = 0;
                        tmpDebug = new CmdDebug("GetCmdReceiveTimeoutStatus");
                        errCode = AIProtocol.GetSoftWDT(gIO, ref tmpDebug, ref temp);

                        if (temp == 1)
                        {
                            useSoftWDT = true;
                            tmpSoftWDT = true;
                        }
                        else
                        {
                            useSoftWDT = false;
                            tmpSoftWDT = false;
                        }

                    }

                }
                else
                {
                    // Offline there is no module to read, so the transmission register is rebuilt
                    // from the applied values with the same bit layout. For example, format 0,
                    // fast mode 1, checksum 0 and filter 1 gives 0x00 + 0x20 + 0x80 = 0xA0. It
                    // goes into writeList[0] with slot field slotLocate + 2, so slot 0 gives "02".
                    TransmissionReg = (byte)(useDataFormat +
                                             (useFastMode << 5) +
                                             (useChecksum << 6) +
                                             (useInputFilter << 7));

                    // A negative slotLocate leaves writeList[0] unchanged.
                    if (gIO.slotLocate >= 0)
                        writeList[0] = string.Format("25{0:X2}{1:X2}{2:X2}{3:X2}21F",
                                                     gIO.slotLocate + 2, useTypeCode, useBaudrate, TransmissionReg);
                }
            }
            catch (Exception x)
            {
                EventCenter.Raise(x.Message, "Exception at GetConfig");
            }

        }

        /// <summary>
        /// Sets one channel's type code on 17Z and 17D modules and returns -1 for other models.
        /// Online, the array is updated only when the module accepts the code; offline, it is
        /// updated directly. The channel's writeList entry is rewritten with the requested code
        /// either way.
        /// </summary>
        public short SetChTypeCode(short chIndex, byte typeCode)
        {
            short errCode = -1;


            try
            {
                if (this.gIO.module.ID.IndexOf("17Z") >= 0 || this.gIO.module.ID.IndexOf("17D") >= 0)
                {
                    CmdDebug tmpDebug = new CmdDebug("SetChTypeCode_" + chIndex.ToString());

                    if (!OffLineFlag)
                    {
                        errCode = Protocol.SetChTypeCode(gIO, ref tmpDebug, chIndex, typeCode);
                        if (errCode == 0)
                            useChTypeCode[chIndex] = typeCode;
                    }
                    else
                    {
                        useChTypeCode[chIndex] = typeCode;
                    }

                    // In differential mode the index is written with at least one hex digit, and
                    // in single-ended mode with at least two. For example, channel 3 with code
                    // 0x08 gives "247C3R0821F" or "247C03R0821F". The 'R' separator is what the
                    // constructor looks for when parsing saved entries.
                    if (useSingleEndedMode == 0)
                        writeList[3 + chIndex] = string.Format("247C{0:X1}R{1:X2}21F", chIndex, typeCode);
                    else
                        writeList[3 + chIndex] = string.Format("247C{0:X2}R{1:X2}21F", chIndex, typeCode);

                }
            }
            catch (Exception x)
            {
                EventCenter.Raise(x.Message, "Exception at SetChTypeCode");
            }

            return errCode;
        }


        /// <summary>
        /// Reads one channel's type code: online from the module, adopting it on success, and
        /// offline from the array. Returns -1 for models other than 17Z and 17D. The writeList
        /// entry is then rebuilt from typeCode, with the same index widths as SetChTypeCode.
        /// </summary>
        public short GetChTypeCode(short chIndex, ref byte typeCode)
        {
            short errCode = -1;
            try
            {
                if (this.gIO.module.ID.IndexOf("17Z") >= 0 || this.gIO.module.ID.IndexOf("17D") >= 0)
                {
                    CmdDebug tmpDebug = new CmdDebug("GetChTypeCode_" + chIndex.ToString());

                    if (!OffLineFlag)
                    {
                        errCode = Protocol.GetChTypeCode(gIO, ref tmpDebug, chIndex, ref typeCode);
                        if (errCode == 0)
                            useChTypeCode[chIndex] = typeCode;
                    }
                    else
                    {
                        typeCode = useChTypeCode[chIndex];
                    }
                }

                if (useSingleEndedMode == 0)
                    writeList[3 + chIndex] = string.Format("247C{0:X1}R{1:X2}21F", chIndex, typeCode);
                else
                    writeList[3 + chIndex] = string.Format("247C{0:X2}R{1:X2}21F", chIndex, typeCode);
            }
            catch (Exception x)
            {
                EventCenter.Raise(x.Message, "Exception at GetChTypeCode");
            }

            return errCode;
        }


        /// <summary>
        /// Reads the D-sub connector status from the module when online; offline, it reports 0
        /// without a module call.
        /// </summary>
        public short GetDSubStatus(ref byte status)
        {
            short errCode = 0;
            CmdDebug tmpDebug = new CmdDebug("GetDSubStatus");

            if (!OffLineFlag)
            {
                errCode = Protocol.GetDSubConnector(gIO, ref tmpDebug, ref status);
            }
            else
            {
                status = 0;
            }

            return errCode;

        }


        /// <summary>
        /// Only 17Z modules are handled; other models get -1 and no change. The applied mode
        /// changes when the module accepts it, or directly when offline. writeList[1] is built from
        /// the argument itself; for example, 1 gives "40S121F".
        /// </summary>
        public short SetSingleMode(byte ifSingleMode)
        {
            short errCode = -1;


            try
            {
                if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                {
                    CmdDebug tmpDebug = new CmdDebug("SetSingleMode");

                    if (!OffLineFlag)
                    {
                        errCode = AIProtocol.Set17ZSingleEnded(gIO, ref tmpDebug, ifSingleMode);
                        if (errCode == 0)
                            useSingleEndedMode = ifSingleMode;
                    }
                    else
                        useSingleEndedMode = ifSingleMode;

                    // aiCh follows the applied mode: 10 for differential, 20 for single-ended.
                    // Later mask and channel-index widths follow useSingleEndedMode, while the
                    // channel loops in UpdateAutoConfigCmd follow aiCh.
                    if(useSingleEndedMode == 0)
                    {
                        if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                            gIO.module.aiCh = 10;
                        else
                            gIO.module.aiCh = 8;   
                    }
                    else
                    {
                        if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                            gIO.module.aiCh = 20;
                        else
                            gIO.module.aiCh = 16;  
                    }
                    
                    writeList[1] = string.Format("40S{0:X1}21F", ifSingleMode);

                }
            }
            catch (Exception x)
            {
                EventCenter.Raise(x.Message, "Exception at SetSingleMode");
            }

            return errCode;
        }

        /// <summary>
        /// Sends the response delay straight to the module without checking OffLineFlag or changing
        /// the stored delay fields, and returns the protocol error code.
        /// </summary>
        public short SetDelayTime(short delayT)
        {

            short errCode = -1;

            CmdDebug tmpDebug = new CmdDebug("SetDelayTime");
            errCode = Protocol.SetResponseDelayTime(gIO, ref tmpDebug, delayT);

            return errCode;
        }


        /// <summary>
        /// Reads the response delay straight from the module without checking OffLineFlag, and
        /// returns the protocol error code.
        /// </summary>
        public short GetDelayTime(ref short delayT)
        {
            short errCode = -1;
            CmdDebug tmpDebug = new CmdDebug("GetDelayTime");
            errCode = Protocol.GetResponseDelayTime(gIO, ref tmpDebug, ref delayT);

            return errCode;
        }

        /// <summary>
        /// Handles 17Z and 17D; other models get -1 and no change. Online, the mode read from the
        /// module is adopted on success; offline, ifSingleMode receives the stored mode. aiCh is
        /// then set from the applied mode: 10 or 8 for differential, 20 or 16 for single-ended.
        /// writeList[1] is built from ifSingleMode. This method has no try/catch.
        /// </summary>
        public short GetSingleMode(ref byte ifSingleMode)
        {
            short errCode = -1;

            if (this.gIO.module.ID.IndexOf("17Z") >= 0 || this.gIO.module.ID.IndexOf("17D") >= 0)
            {
                CmdDebug tmpDebug = new CmdDebug("GetSingleMode");

                if (!OffLineFlag)
                {
                    errCode = AIProtocol.Get17ZSingleEnded(gIO, ref tmpDebug, ref ifSingleMode);
                    if (errCode == 0)
                        useSingleEndedMode = ifSingleMode;
                }
                else
                    ifSingleMode = useSingleEndedMode;

                if (useSingleEndedMode == 0)
                {
                    if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                        gIO.module.aiCh = 10;
                    else
                        gIO.module.aiCh = 8;
                }
                else
                {
                    if (this.gIO.module.ID.IndexOf("17Z") >= 0)
                        gIO.module.aiCh = 20;
                    else
                        gIO.module.aiCh = 16;
                }

                writeList[1] = string.Format("40S{0:X1}21F", ifSingleMode);

            }
            return errCode;
        }

        /// <summary>
        /// Applies the pending values. Online with DCON, one command carries the address, type
        /// code, baud/frame byte and transmission register; with other protocols, each changed
        /// group goes in its own command. Offline, the values are adopted without any command.
        /// Returns 13 if the DCON configuration command fails, -1 if a module at address 0 fails to
        /// answer afterwards, and 0 otherwise.
        /// </summary>
        public short UpdateModuleConfig()
        {

            bool flag = false;
            CmdDebug tmpDebug;
            byte formatIndex = 0x00;


            short errCode = 0;
            try
            {

                byte TransmissionFF = 0x00;
                string tmpString;

                if (!OffLineFlag)
                {
                    if (useProtocol == (byte)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON)
                    {
                        tmpDebug = new CmdDebug("SetModuleConfig");

                        // crReg encodes the applied transmission settings and TransmissionFF the
                        // pending ones, so comparing them detects a change in data format, fast
                        // mode, checksum or filter.
                        byte crReg = (byte)(useDataFormat +
                                            (useFastMode << 5) +
                                            (useChecksum << 6) +
                                            (useInputFilter << 7));

                        TransmissionFF = (byte)(tmpDataFormat +
                                                (tmpFastMode << 5) +
                                                (tmpChecksum << 6) +
                                                (tmpInputFilter << 7));

                        // Two stop bits select frame index 1 whatever the parity. Otherwise, none,
                        // odd and even map to 0, 3 and 2, the inverse of the decode in GetConfig.
                        // A parity outside 0-2 keeps index 0.
                        if (tmpStopBit == 2)
                            formatIndex = 1;
                        else
                        {
                            switch (tmpParity)
                            {
                                case 0: //Non
                                    formatIndex = 0;
                                    break;

                                case 1: //ODD
                                    formatIndex = 3;
                                    break;

                                case 2: //EVEN
                                    formatIndex = 2;
                                    break;
                            }
                        }

                        // cmdType becomes 0 for changes to address, type code or transmission
                        // bits, and 1 when baud rate, checksum or parity change. The second test
                        // runs last, so 1 wins when both apply.
                        if (crReg != TransmissionFF ||
                            tmpNetAddress != useNetAddress ||
                            tmpTypeCode != useTypeCode)
                        {
                            tmpDebug.cmdType = 0;
                            flag = true;
                        }

                        if (tmpBaudrate != useBaudrate ||
                            tmpChecksum != useChecksum ||
                            tmpParity != useParity)
                        {
                            tmpDebug.cmdType = 1;
                            flag = true;
                        }

                        if (flag)
                        {
                            // The baud byte is the pending baud code plus the frame index in bits
                            // 6-7; for example, 0x0A with even parity (index 2) gives 0x8A.
                            errCode = Protocol.SetModuleConfig(gIO, ref tmpDebug, tmpNetAddress, tmpTypeCode,
                                                    (byte)(tmpBaudrate + (formatIndex << 6)), TransmissionFF);


                            if (errCode != 0)
                                return 13;

                            // When the applied address was 0, the module is queried once more
                            // after the change. If that fails, the shown address is set to 0, the
                            // command and reply are reported through ConfigEvent, and -1 is
                            // returned without adopting the pending values.
                            if (useNetAddress == 0)
                            {
                                tmpString = string.Empty;
                                errCode = Protocol.GetModuleName(gIO, ref tmpString);

                                if (errCode != 0)
                                {
                                    EventCenter.UpdateAddress(0);
                                    EventCenter.ConfigEvent(5,
                                                  DateTime.Now.ToString() + " :: " + tmpDebug.cmdName +
                                                  "Cmd=" + tmpDebug.cmd +
                                                  "; Rec=" + tmpDebug.rec,
                                                  "Error Code=" + errCode + " (" + Var.ErrorCodeStr[errCode] + ")");

                                    return -1;
                                }

                                // These five values are adopted here, and both branches adopt the
                                // same set.
                                useNetAddress = tmpNetAddress;
                                useTypeCode = tmpTypeCode;
                                useDataFormat = tmpDataFormat;
                                useFastMode = tmpFastMode;
                                useInputFilter = tmpInputFilter;
                            }
                            else
                            {
                                useNetAddress = tmpNetAddress;
                                useTypeCode = tmpTypeCode;
                                useDataFormat = tmpDataFormat;
                                useFastMode = tmpFastMode;
                                useInputFilter = tmpInputFilter;
                            }
                        }

                        // A protocol change is sent as a separate command after the configuration
                        // and is adopted only on success.
                        if (tmpProtocol != useProtocol)
                        {
                            tmpDebug = new CmdDebug("SetModuleProtocol");
                            tmpDebug.cmdType = 1;

                            errCode = Protocol.SetModuleProtocol(gIO, ref tmpDebug, tmpProtocol);
                            if (errCode == 0)
                                useProtocol = tmpProtocol;
                        }

                    }
                    else
                    {

                        // With other protocols, baud rate, parity and protocol go together in one
                        // SetCommunicationPara call when any of them changed. The call's return
                        // value is not used, and no applied value changes here.
                        if (tmpBaudrate != useBaudrate ||
                            tmpProtocol != useProtocol ||
                            tmpParity != useParity)
                            flag = true;

                        if (flag)
                        {
                            tmpDebug = new CmdDebug("SetCommunicationPara");
                            Protocol.SetCommunicationPara(gIO, ref tmpDebug, tmpBaudrate, tmpParity, tmpProtocol);
                        }

                        // The address is adopted only when SetModbusAddress returns 0.
                        if (tmpNetAddress != useNetAddress)
                        {
                            tmpDebug = new CmdDebug("SetModbusAddress");
                            errCode = Protocol.SetModbusAddress(gIO, ref tmpDebug, tmpNetAddress);

                            if (errCode == 0)
                                useNetAddress = tmpNetAddress;
                        }

                        if (tmpFastMode != useFastMode || tmpInputFilter != useInputFilter)
                        {
                            tmpDebug = new CmdDebug("SetModuleFF");
                            // This byte carries only fast mode in bit 5 and filter in bit 7; for
                            // example, both set gives 0xA0. It is also what goes into writeList[0]
                            // below.
                            TransmissionFF = (byte)((tmpFastMode << 5) +
                                                             (tmpInputFilter << 7));

                            Protocol.SetModuleFF(gIO, ref tmpDebug, TransmissionFF);
                        }

                        if (tmpDataFormat != useDataFormat)
                        {
                            tmpDebug = new CmdDebug("SetModbusDataFormat");
                            Protocol.SetModbusDataFormat(gIO, ref tmpDebug, tmpDataFormat);
                        }
                    }


                    // The watchdog setting is written on every call for firmware from 0xC104 with
                    // 7017 in the ID, whether or not it changed, and is adopted when the write
                    // succeeds.
                    if (Firmware >= 0xC104 && ID.IndexOf("7017") >= 0)
                    {
                        tmpDebug = new CmdDebug("EnableCheckCmdReceiveTimeout");
                        if (tmpSoftWDT)
                            errCode = AIProtocol.SetSoftWDT(gIO, ref tmpDebug, 0x01);
                        else
                            errCode = AIProtocol.SetSoftWDT(gIO, ref tmpDebug, 0x00);

                        if (errCode == 0)
                            useSoftWDT = tmpSoftWDT;
                    }


                }
                else
                {
                    // Offline, nothing is sent. TransmissionFF is rebuilt from the pending values
                    // for writeList[0], and the address, type code, data format, fast mode and
                    // filter are adopted.
                    TransmissionFF = (byte)(tmpDataFormat +
                                            (tmpFastMode << 5) +
                                            (tmpChecksum << 6) +
                                            (tmpInputFilter << 7));

                    useNetAddress = tmpNetAddress;
                    useTypeCode = tmpTypeCode;
                    useDataFormat = tmpDataFormat;
                    useFastMode = tmpFastMode;
                    useInputFilter = tmpInputFilter;

                }


                // writeList[0] gets slot field slotLocate + 2, the applied type code and baud
                // rate, and TransmissionFF as computed in this call.
                if (this.gIO.slotLocate >= 0)
                {
                    writeList[0] = string.Format("25{0:X2}{1:X2}{2:X2}{3:X2}21F",
                              gIO.slotLocate + 2, useTypeCode, useBaudrate, TransmissionFF);
                }

            }
            catch (Exception x)
            {
                EventCenter.Raise(x.Message, "Exception at UpdateModuleConfig");
            }

            return 0;
        }

        #region Property

        /// <summary>
        /// Converted by Utility.ToFirmware from the module's firmware value; this is the number
        /// compared against thresholds such as 0xB209 and 0xC104 above.
        /// </summary>
        public int Firmware
        {
            get { return (Utility.ToFirmware(gIO.module.Firmware)); }
        }

        public string ID
        {
            get { return (this.gIO.module.ID); }
        }

        /// <summary>
        /// Reflects the latest channel count written by the constructor, SetSingleMode or
        /// GetSingleMode.
        /// </summary>
        public short AICh
        {
            get { return (this.gIO.module.aiCh); }
        }

        public short CommunicationInterface
        {
            get { return (this.gIO.useInterface); }
        }

        public short Comport
        {
            get { return (this.gIO.usePort); }
        }

        /// <summary>
        /// The getter returns the applied protocol and the setter stages the pending one, which
        /// UpdateModuleConfig sends. The other settable properties below follow the same split
        /// between applied and pending values.
        /// </summary>
        public byte CProtocol
        {
            get { return (this.useProtocol); }
            set { this.tmpProtocol = value; }
        }

        public short SupportProtocol
        {
            get { return (this.gIO.supportedProtocol); }
        }

        public byte Parity
        {
            get { return (this.useParity); }
            set { this.tmpParity = value; }
        }

        /// <summary>
        /// Reads from gIO rather than from this class's fields, and has no setter.
        /// </summary>
        public byte DataBit
        {
            get { return ((byte)this.gIO.useDataBit); }
        }

        public byte StopBit
        {
            get { return (this.useStopBit); }
            set { this.tmpStopBit = value; }
        }

        public byte Address
        {
            get { return (this.useNetAddress); }
            set { this.tmpNetAddress = value; }
        }

        public byte TypeCode
        {
            get { return (this.useTypeCode); }
            set { this.tmpTypeCode = value; }
        }

        public byte BaudRate
        {
            get { return (this.useBaudrate); }
            set { this.tmpBaudrate = value; }
        }

        /// <summary>
        /// Maps the 0/1 checksum flag to a bool; any applied value other than 1 reads as false.
        /// </summary>
        public bool Checksum
        {
            get
            {
                if (useChecksum == 1)
                    return true;
                else
                    return false;
            }

            set
            {
                if (value)
                    this.tmpChecksum = 1;
                else
                    this.tmpChecksum = 0;
            }
        }

        public byte InputFilter
        {
            get { return (useInputFilter); }
            set { this.tmpInputFilter = value; }
        }

        public byte FastMode
        {
            get { return (useFastMode); }
            set { this.tmpFastMode = value; }
        }

        public byte DataFormat
        {
            get { return (useDataFormat); }
            set { this.tmpDataFormat = value; }
        }
        /// <summary>
        /// The getter returns the applied mode, as set by the constructor, SetSingleMode or
        /// GetSingleMode.
        /// </summary>
        public byte SingleEnded
        {
            get { return useSingleEndedMode; }
            set { this.tmpSingleEndedMode = value; }
        }

        public short SlotLocate
        {
            get { return (this.gIO.slotLocate); }
        }

        public float ResponseDelayTime
        {
            get { return (this.useDelayTime); }
            set { this.tmpDelayTime = value; }
        }

        /// <summary>
        /// Reads as false for firmware below 0xC104, whatever was stored; the setter stages a value
        /// that UpdateModuleConfig writes.
        /// </summary>
        public bool EnableSoftWDT
        {
            get
            {
                if (Firmware >= 0xC104)
                    return this.useSoftWDT;
                else
                    return false;
            }
            set { this.tmpSoftWDT = value; }
        }

        #endregion
    }
}
