/*
 * Builds outgoing USB command frames and parses reply frames for a device protocol. The
 * constructor stores the command type and its parameters. createCmdBuf then lays out one frame: a
 * length byte, the opcode, option or payload bytes, and a trailing 8-bit sum checksum. Buffer
 * hands out copies of that frame. Gain parameters in dB pass through getLutCode, which clamps them
 * and picks a 32-bit code from a fixed table, sent most significant byte first. The static ToTrace
 * and ParseCommandReply read the same length-prefixed layout back from a receive buffer, relying
 * on byte 0 counting every byte except the checksum.
 */
namespace FensaZa.UsbDevice
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Reflection;
    using System.Text;

    public class Command
    {
        #region (Public) Enums

        /// <summary>
        /// Channel selector sent as one byte, L as 0 through Line as 6, in BassMute and LevelTrim
        /// frames.
        /// </summary>
        public enum Position : byte
        {
            L, R, LS, RS, C, Sub, Line
        }

        /// <summary>
        /// Value of byte 2 of a reply; ParseCommandReply reads an error code only when it equals
        /// Rejected.
        /// </summary>
        public enum Result : byte
        {
            Accepted = 0x00,
            Rejected = 0xFF
        }

        /// <summary>
        /// The constructor sets Idle; nothing else in this class changes Status or Issued
        /// afterwards.
        /// </summary>
        public enum CmdStatus
        {
            Idle,
            Pending,
            Completed
        }

        /// <summary>
        /// The numeric value is the opcode written to byte 1 of each frame; the Description text is
        /// what getEnumDescription returns.
        /// </summary>
        public enum CmdType : byte
        {
            [Description("Start factory mode")]
            StartFactoryMode = 0x10,
            [Description("Start DFU mode")]
            StartDfuMode = 0x11,
            [Description("Start record mode")]
            StartRecordMode = 0x12,
            [Description("Dolby certification mode")]
            DolbyCertMode = 0x13,
            [Description("Custom command")]
            Custom = 0x80,
        }

        /// <summary>
        /// For DolbyCertMode, parameters[0] selects the option; every option except CertMode is
        /// also written as byte 2 of the frame.
        /// </summary>
        public enum DolbyOption : byte
        {
            CertMode = 0x80,
            BassMgmnt = 0x82,
            LfeComp = 0x83,
            RedirectBassScaler = 0x84,
            SubScaler = 0x85,
            BassMute = 0x86,
            LevelTrim = 0x87
        }

        /// <summary>
        /// Return error code in NACK packet
        /// </summary>
        public enum ErrorCode : byte
        {
            NoError = 0,
            NoDescription = 1,
            UnavailInCurrentState = 2,
            BusyWithPrevCmd = 3,
            ChecksumError = 4,
            InvalidOpcode = 5,
            OpcodeNotImplemented = 6,
            ParameterOutOfRange = 7,
            InvalidCmdLength = 8,
            CmdTimeOut = 9,
            UnrecognisedError = 0xFF
        }

        #endregion


        #region (Private) Fields

        private string description;
        private object[] parameters;
        /// <summary>
        /// Built once by createCmdBuf and not modified afterwards; Buffer only copies it.
        /// </summary>
        private List<byte> cmdBuf;

        #endregion


        #region [Con|De]structors

        /// <summary>
        /// Expected parameters depend on cmdType: none for the three start modes, a DolbyOption
        /// followed by its value or values for DolbyCertMode, and one byte[] for Custom.
        /// Unsupported combinations throw from createCmdBuf, so construction fails rather than
        /// leaving an unbuilt frame.
        /// </summary>
        public Command(CmdType cmdType, params object[] parameters)
        {
            this.Type = cmdType;
            this.parameters = parameters;
            this.Status = CmdStatus.Idle;

            this.description = getEnumDescription(cmdType);

            // Must run after Type and parameters are set, since the frame is built from both; for
            // Custom it may also overwrite Type.
            createCmdBuf();
        }

        #endregion

        #region (Public) Properties

        public CmdStatus Status { get; set; }

        public CmdType Type { get; private set; }

        public DateTime Issued { get; set; }

        /// <summary>
        /// ToArray returns a new array on every call, so callers cannot alter the stored frame.
        /// </summary>
        public byte[] Buffer { get { return cmdBuf.ToArray(); } }

        #endregion


        /// <summary>
        /// Formats one frame as space-separated hex bytes and reports its length through bufLen;
        /// bytes 03 10 00 13 at startInd give bufLen 4 and "03 10 00 13 " with a trailing space.
        /// </summary>
        public static string ToTrace(byte[] buffer, int startInd, out int bufLen)
        {
            if ((buffer.Length - startInd) < 3) throw new Exception("Illegal reply length");

            // Byte 0 counts the bytes before the checksum, so adding one covers the checksum too.
            bufLen = buffer[startInd] + 1;
            if ((startInd + bufLen) > buffer.Length)
            {
                Log.Warning("Wrong command length");
                // A length byte pointing past the buffer is clamped to the bytes that remain, so
                // formatting stays within the array.
                bufLen = buffer.Length - startInd;
            }

            StringBuilder builder = new StringBuilder();
            for (int i=0; i < bufLen; i++)
            {
                builder.Append(string.Format("{0:X2} ", buffer[startInd + i]));
            }

            return builder.ToString();
        }


        /// <summary>
        /// Validates one reply frame starting at pos and returns its opcode byte cast to CmdType;
        /// the cast does not check that the value is a defined member.
        /// </summary>
        public static CmdType ParseCommandReply(byte[] buffer, int pos, out ErrorCode errCode)
        {
            errCode = ErrorCode.NoError;

            if ((buffer.Length - pos) < 4) throw new Exception("Command reply length < 4 bytes");
            // The checksum sits at pos plus the length byte, so that index must exist in the
            // buffer.
            if (buffer.Length <= (pos + buffer[pos])) throw new Exception("Command reply length < 5 bytes");

            int checksum = 0;
            int i;
            // Sums the length byte and every byte before the checksum; only the low 8 bits are
            // compared.
            for (i = 0; i < buffer[pos]; i++) checksum += buffer[pos + i];

            if (buffer[pos + buffer[pos]] != (byte)checksum) throw new Exception("CRC error");

            CmdType cmdType = (CmdType)buffer[pos + 1];

            // Reply layout is length, opcode, result, then an error code that applies only when
            // result is Rejected; any other result leaves NoError.
            if (buffer[pos + 2] == (byte)Result.Rejected) errCode = (ErrorCode)buffer[pos + 3];

            return cmdType;
        }

        #region (Private) Methods
        /// <summary>
        /// Value is in dB range, rounded to nearest 0.5 dB
        /// </summary>
        private uint getLutCode(float value)
        {
            // Values beyond ±24 dB are clamped, keeping the index within the table's 97 entries, 0
            // to 96.
            if (value > 24) value = 24;
            else if (value < -24) value = -24;

            // Each half dB is one step: -24 maps to 0, 0 dB to 48 and +24 to 96. Math.Round rounds
            // halves to even, so 0.25 dB gives 48.5 and picks 48, while 0.75 dB gives 49.5 and
            // picks 50.
            int ind = (int)Math.Round((value + 24) * 2d);
            return lut[ind];
        }

        private void createCmdBuf()
        {
            // Byte 0 is a placeholder for the length, filled in once the payload is complete.
            cmdBuf = new List<byte>();

            switch (Type)
            {
                case CmdType.StartFactoryMode:
                    // Mode-start commands carry one zero payload byte; for StartFactoryMode the
                    // finished frame is 03 10 00 13.
                    cmdBuf.AddRange(new byte[] { 0, (byte)Type, 0 });
                    break;

                case CmdType.StartDfuMode:
                    cmdBuf.AddRange(new byte[] { 0, (byte)Type, 0 });
                    break;

                case CmdType.StartRecordMode:
                    cmdBuf.AddRange(new byte[] { 0, (byte)Type, 0 });
                    break;

                case CmdType.DolbyCertMode:
                    if ((parameters.Length > 0) && (parameters[0] is DolbyOption))
                    {
                        DolbyOption dolbyOption = (DolbyOption)parameters[0];
                        switch (dolbyOption)
                        {
                            case DolbyOption.CertMode:
                                if ((parameters.Length > 1) && (parameters[1] is bool))
                                {
                                    bool enable = (bool)parameters[1];
                                    // CertMode writes no separate option byte; the enable flag
                                    // becomes byte 2 itself, 0x81 for on and 0x80 for off.
                                    cmdBuf.AddRange(new byte[] { 0, (byte)Type, enable ? (byte)0x81 : (byte)0x80 });
                                }
                                else throw new Exception(string.Format("Illegal parameter {0} for command {1}", parameters[1].GetType(), Type));
                                break;

                            case DolbyOption.BassMgmnt:
                                if ((parameters.Length > 1) && (parameters[1] is bool))
                                {
                                    bool enable = (bool)parameters[1];
                                    cmdBuf.AddRange(new byte[] { 0, (byte)Type, (byte)dolbyOption, enable ? (byte)0x01 : (byte)0x00 });
                                }
                                else throw new Exception(string.Format("Illegal parameter {0} for command {1}", parameters[1].GetType(), Type));
                                break;

                            case DolbyOption.LfeComp:
                            case DolbyOption.RedirectBassScaler:
                            case DolbyOption.SubScaler:
                                if ((parameters.Length > 1) && (parameters[1] is float))
                                {
                                    // The value must be boxed as a float; a double or int argument
                                    // fails the type check and throws.
                                    uint lutCode = getLutCode((float)parameters[1]);

                                    // The 32-bit code is split most significant byte first.
                                    byte b0 = (byte)((lutCode & 0xFF000000) >> 24);    
                                    byte b1 = (byte)((lutCode & 0xFF0000) >> 16);
                                    byte b2 = (byte)((lutCode & 0xFF00) >> 8);
                                    byte b3 = (byte)(lutCode & 0xFF);
                                    cmdBuf.AddRange(new byte[] { 0, (byte)Type, (byte)dolbyOption, b0, b1, b2, b3 });
                                }
                                else throw new Exception(string.Format("Illegal parameter {0} for command {1}", parameters[1].GetType(), Type));
                                break;

                            case DolbyOption.BassMute:
                                // BassMute needs the option, a Position and a bool; mute is sent
                                // as 0xFF and unmute as 0x00.
                                if ((parameters.Length > 2) && (parameters[1] is Position) && (parameters[2] is bool))
                                {
                                    Position pos = (Position)parameters[1];
                                    bool mute = (bool)parameters[2];
                                    cmdBuf.AddRange(new byte[] { 0, (byte)Type, (byte)dolbyOption, (byte)pos, mute ? (byte)0xFF : (byte)0x00 });
                                }
                                else throw new Exception(string.Format("Illegal parameters for option {0} of command {1}", dolbyOption, Type));
                                break;

                            case DolbyOption.LevelTrim:
                                if ((parameters.Length > 2) && (parameters[1] is Position) && (parameters[2] is float))
                                {
                                    Position pos = (Position)parameters[1];
                                    uint lutCode = getLutCode((float)parameters[2]);
                                    byte b0 = (byte)((lutCode & 0xFF000000) >> 24);    
                                    byte b1 = (byte)((lutCode & 0xFF0000) >> 16);
                                    byte b2 = (byte)((lutCode & 0xFF00) >> 8);
                                    byte b3 = (byte)(lutCode & 0xFF);
                                    // The finished LevelTrim frame is nine bytes: length 8,
                                    // opcode, 0x87, channel, four code bytes, checksum.
                                    cmdBuf.AddRange(new byte[] { 0, (byte)Type, (byte)dolbyOption, (byte)pos, b0, b1, b2, b3 });
                                }
                                else throw new Exception(string.Format("Illegal parameters {0} for command {1}", parameters[1].GetType(), Type));
                                break;
                        }
                    }
                    else throw new Exception(string.Format("Illegal parameter {0} for Dolby certification mode", parameters.Length > 0 ? parameters[0]?.GetType() : null));
                    break;

                case CmdType.Custom:
                    // The caller's bytes are the opcode and payload only; the length and checksum
                    // are added below.
                    if (parameters != null && parameters.Length > 0)
                    {
                        if (parameters [0] is byte[])
                        {
                            byte[] cmd = (byte[])parameters[0];
                            cmdBuf.Add(0);
                            cmdBuf.AddRange(cmd);
                            // The first caller byte becomes Type, so the command reports the
                            // opcode it actually carries; an empty array keeps Custom and yields
                            // the frame 01 01.
                            if (cmdBuf.Count > 1) Type = (CmdType)cmdBuf[1];
                        }
                        else throw new Exception("Illegal parameter list for custom command");
                    }
                    else throw new Exception("Parameterless command");
                    break;

                default:
                    throw new Exception(string.Format("Command {0} not implemented", Type));
            }

            // The length counts the placeholder, the opcode and the payload, but not the checksum
            // appended next.
            cmdBuf[0] = (byte)cmdBuf.Count;

            // Checksum
            int checksum = 0;
            for (int i = 0; i < cmdBuf.Count; i++) checksum += cmdBuf[i];
            // Sum of every preceding byte including the length, truncated to 8 bits, the same rule
            // ParseCommandReply checks.
            cmdBuf.Add((byte)checksum);
        }

        /// <summary>
        /// Looks up the enum member's field by name and returns its Description text, or the member
        /// name when it has none.
        /// </summary>
        private static string getEnumDescription(Enum enm)
        {
            FieldInfo fi = enm.GetType().GetField(enm.ToString());

            DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes != null && attributes.Length > 0)
                return attributes[0].Description;
            else
                return enm.ToString();
        }

        #endregion


        #region (Private) Data members

        /// <summary>
        /// Holds 97 codes, read by getLutCode in half-dB steps from -24 to +24 dB.
        /// </summary>
        private static uint[] lut = new uint[] {
	1031878742u, 1032380536u, 1032912063u, 1033475086u, 1034071469u, 1034703190u, 1035372344u, 1036081147u, 1036831949u, 1037627239u, 
	1038469653u, 1039361983u, 1040247289u, 1040747895u, 1041278163u, 1041839852u, 1042434822u, 1043065047u, 1043732615u, 1044439739u, 
	1045188763u, 1045982169u, 1046822587u, 1047712804u, 1048615884u, 1049115304u, 1049644316u, 1050204674u, 1050798235u, 1051426967u, 
	1052092954u, 1052798403u, 1053545652u, 1054337179u, 1055175606u, 1056063714u, 1056984526u, 1057482763u, 1058010522u, 1058569552u, 
	1059161708u, 1059788950u, 1060453359u, 1061157137u, 1061902616u, 1062692268u, 1063528709u, 1064414713u, 1065353216u, 1065850272u, 
	1066376781u, 1066934487u, 1067525240u, 1068150997u, 1068813832u, 1069515942u, 1070259656u, 1071047437u, 1071881897u, 1072765802u, 
	1073702081u, 1074217832u, 1074743093u, 1075299478u, 1075888831u, 1076513106u, 1077174371u, 1077874818u, 1078616770u, 1079402685u, 
	1080235168u, 1081116979u, 1082051041u, 1082585441u, 1083109458u, 1083664525u, 1084252482u, 1084875278u, 1085534976u, 1086233765u, 
	1086973959u, 1087758012u, 1088588523u, 1089468245u, 1090400094u, 1090953100u, 1091475875u, 1092029628u, 1092616192u, 1093237512u, 
	1093895648u, 1094592781u, 1095331222u, 1096113418u, 1096941962u, 1097819600u, 1098749242u
};

        #endregion
   }
}
