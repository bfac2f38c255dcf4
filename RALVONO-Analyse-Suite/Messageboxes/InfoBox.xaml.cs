/*
 * Shows a modal information window with build data of the running assembly, engine data, process
 * memory and exported class count, plus operating system, processor and memory details read
 * through WMI. The private constructor loads the XAML, localizes it with a static
 * LocalizationStorage shared by all instances, then fills the labels. Labels are filled first from
 * the assembly, then from the nested OS, CPUInformation and MemoryInformation classes, each of
 * which runs its WMI query in its constructor. The storage must exist before the gather methods
 * run, because each label text is built from messages read out of it.
 */
using SnippetEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using EVRENO;
using EVRENO.Contracts;
using VelvoBex;

namespace VelvoBex
{
    /// <summary>
    /// Interaction logic for InfoBox.xaml
    /// </summary>
    public partial class InfoBox : Window
    {

        /// <summary>
        /// Shared by all InfoBox instances; setLocalization replaces it, and while it is null the
        /// next constructed box derives it from itself and keeps it.
        /// </summary>
        static LocalizeMe.LocalizationStorage _storage = null;
        public static void setLocalization(LocalizeMe.LocalizationStorage storage)
        {
            _storage = storage;
        }
        /// <summary>
        /// Builds a throwaway box only to derive a storage from it; constructing that box also
        /// fixes _storage if it was still null and runs every WMI query before the window is closed
        /// again.
        /// </summary>
        public static LocalizeMe.LocalizationStorage getLocalization()
        {
            InfoBox info = new InfoBox();
            var ret = LocalizeMe.Localizer.DeriveLocStorage(info);
            info.Close();
            return ret;
        }

        /// <summary>
        /// ShowDialog is modal, so this call blocks until the window closes; the constructor is
        /// private, so boxes are created only here and in getLocalization.
        /// </summary>
        static public void Show()
        {
            InfoBox ibox = new InfoBox();
            ibox.ShowDialog();
        }

		private InfoBox()
        {
            // InitializeComponent must run first so the named labels exist for localization and
            // for the gather methods.
            InitializeComponent();
            // With no storage yet, the one derived from this window becomes the shared storage, so
            // later boxes are localized with it instead of deriving again.
            if (_storage != null)
                LocalizeMe.Localizer.Localize(_storage, this);
            else
                _storage = LocalizeMe.Localizer.DeriveLocStorage(this);

            // Runs after _storage is set because both gather methods read their label prefixes
            // from it through GetLocalMessage.
            GatherApplicationData();
            GatherSystemData();
        }

        private void GatherApplicationData()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var ver = assembly.GetName().Version;

            // The build part of the assembly version is read as a count of days after a fixed base
            // date; for example build 100 shows the base date plus 100 days.
            var baseDate = new DateTime(2000, 1, 1);
            var BuildDT = baseDate.AddDays(ver.Build);

            lbl_BuildDay.Content = _storage.GetLocalMessage("date") + " " + BuildDT.ToShortDateString() + "  \"" + Properties.Resources.BuildName + "\"";
            lbl_BuildVersion.Content = _storage.GetLocalMessage("version") + " " + ver.Major.ToString() + "." + ver.Minor.ToString();
            lbl_BuildResision.Content = _storage.GetLocalMessage("revision") + " " + ver.Revision.ToString();

            lbl_EngineBuildDay.Content = _storage.GetLocalMessage("date") + " 15.01.2017";

            lbl_EngineBuildVersion.Content = _storage.GetLocalMessage("version") + " SnippetEngine V. 0.4 (alpha)";
            lbl_EngineExecutableVersion.Content = _storage.GetLocalMessage("exeversion") + " " + SnippetEngine.SnippetEngineVersion.ExecutableMinimalVersion.ToString();

            // Passing true makes GC.GetTotalMemory collect before measuring; integer division then
            // cuts bytes to whole megabytes, so 52,428,799 bytes show as 49.
            long ram = GC.GetTotalMemory(true);
            // Counts only the public types of this assembly.
            int classCount = assembly.GetExportedTypes().Count();
            lbl_ProcessRam.Content = _storage.GetLocalMessage("processram") + " " + (ram / 1024 / 1024).ToString() + " " + _storage.GetLocalMessage("processram2") + " " + classCount.ToString() + " " + _storage.GetLocalMessage("classes") + ".";
        }

        /// <summary>
        /// Marked with LocalizeMe.BeforLocalization; registers the message keys that the gather
        /// methods read, each with its German default text, and passes a set of labels to
        /// DoNotLocalize.
        /// </summary>
        [LocalizeMe.BeforLocalization]
        public void BeforLocalization(LocalizeMe.LocalizationStorage stor)
        {
			stor.DoNotLocalize("lbl_header");
			stor.DoNotLocalize("lbl_BuildDay");
			stor.AddLocalMessage("date", "Datum:");

			stor.DoNotLocalize("lbl_BuildVersion");
			stor.AddLocalMessage("version", "Version:");

			stor.DoNotLocalize("lbl_BuildResision");
			stor.AddLocalMessage("revision", "Revision:");

			stor.DoNotLocalize("lbl_EngineBuildDay");

			stor.DoNotLocalize("lbl_Developer");
			stor.DoNotLocalize("lbl_EngineExecutableVersion");
			stor.AddLocalMessage("exeversion", "Executableversion:");

			stor.DoNotLocalize("lbl_ProcessRam");
			// The process line is assembled from three messages, processram, processram2 and
			// classes, with the megabyte and class counts placed between them.
			stor.AddLocalMessage("processram", "Anwendung:");
			stor.AddLocalMessage("processram2", "Mb belegt durch");
			stor.AddLocalMessage("classes", "Klassen");

			stor.DoNotLocalize("lbl_OS");
			stor.AddLocalMessage("os", "Betriebssystem:");

			stor.DoNotLocalize("lbl_Cpu");
			stor.AddLocalMessage("cpu", "Prozessor:");

			stor.DoNotLocalize("lbl_CpuCount");
			stor.AddLocalMessage("Cores", "Kerne:");
			stor.AddLocalMessage("virCores", "Virtuelle Kerne:");

			stor.DoNotLocalize("lbl_Arbeitsspeicher");
			stor.AddLocalMessage("ram", "Arbeitsspeicher:");
        }

        private void GatherSystemData()
        {
            // Each of the three info objects queries WMI in its constructor, so creating them is
            // what does the work here.
            var os = new OS();
            lbl_OS.Content = _storage.GetLocalMessage("os") + " " + os.Name + " " + os.Version + "  (" + os.Architecture + ")";

            var cpu = new CPUInformation();
            lbl_Cpu.Content = _storage.GetLocalMessage("cpu") + " " + cpu.Name;
            // Appends to whatever the label already holds, so earlier content stays in front of
            // the core counts; the MHz value is the processor's maximum clock speed.
            lbl_CpuCount.Content = lbl_CpuCount.Content + _storage.GetLocalMessage("Cores") + " " + cpu.Cores.ToString() + "   " + _storage.GetLocalMessage("virCores") + " " + cpu.Threads.ToString() + " @" + cpu.SpeedMHz.ToString() + "MHz (" + cpu.Architecture.ToString() + ")";

            MemoryInformation m = new MemoryInformation();
            // With no reported memory banks the method stops and the memory label keeps its
            // previous content; this also keeps Banks[0] below from indexing an empty array.
            if (m.Banks.Length == 0) return;

            String Typen = "";
            // A bank without TypeDetail yields an empty loop, so Typen stays empty; otherwise the
            // flag names are joined by spaces, e.g. "Unknown Synchronous".
            foreach (var T in m.Banks[0].TypeDetail ?? new MemoryInformation.TypeDetails[0])
            {
                Typen = Typen + T.ToString() + " ";
            }
            Typen = Typen.TrimEnd();

            // Only the first bank's type, form factor and manufacturer are shown, followed by x
            // and the bank count; total capacity is cut to whole gigabytes by integer division, so
            // 12 GiB shows 12 and 1.5 GiB shows 1.
            lbl_Arbeitsspeicher.Content = _storage.GetLocalMessage("ram") + " " + (m.MaxMem() / (1024 * 1024 * 1024)).ToString() + " Gb (" + m.Banks[0].MemoryType.ToString() + " " + Typen + " " + m.Banks[0].FormFactor.ToString() + ") x" + m.Banks.Count().ToString() + " \"" + m.Banks[0].Manufacturer + "\"";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Reads the first Win32_OperatingSystem instance; First throws if the query returns none,
        /// and each cast expects the exact WMI property type, e.g. BuildNumber arrives as a string
        /// and is converted.
        /// </summary>
        public class OS
        {
            public String Name { get; private set; }
            public String Version { get; private set; }
            public UInt32 MaxProcessCount { get; private set; }
            public UInt64 MaxProcessRAM { get; private set; }
            public String Architecture { get; private set; }
            public String SerialNumber { get; private set; }
            public UInt32 Build { get; private set; }

            public OS()
            {
                using var searcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
                using var col = searcher.Get();
                var os = (from ManagementObject temp in col
                          select temp).First();
                Name = ((String)os["Caption"]).Trim();
                Version = (String)os["Version"];
                MaxProcessCount = (UInt32)os["MaxNumberOfProcesses"];
                MaxProcessRAM = (UInt64)os["MaxProcessMemorySize"];
                Architecture = (string)os["OSArchitecture"];
                SerialNumber = (String)os["SerialNumber"];
                Build = Convert.ToUInt32((string)os["BuildNumber"]);
            }
        }

        /// <summary>
        /// Reads only the first Win32_Processor instance, so with several processors the names,
        /// speeds and core counts describe just that one.
        /// </summary>
        public class CPUInformation
        {
            public String ID { get; private set; }
            public String Socket { get; private set; }
            public String Name { get; private set; }
            public String Description { get; private set; }
            public UInt16 AddressWidth { get; private set; }
            public UInt16 DataWidth { get; private set; }
            public CpuArchitecture Architecture { get; private set; }
            public UInt32 SpeedMHz { get; private set; }
            public UInt32 BusSpeedMHz { get; private set; }
            public UInt64 L2Cache { get; private set; }
            public UInt64 L3Cache { get; private set; }
            public UInt32 Cores { get; private set; }
            public UInt32 Threads { get; private set; }


            public CPUInformation()
            {
                using var searcher = new ManagementObjectSearcher("select * from Win32_Processor");
                using var col = searcher.Get();
                var cpu = (from ManagementObject temp in col
                           select temp).First();
                ID = (String)cpu["ProcessorId"];
                Socket = (String)cpu["SocketDesignation"];
                Name = (String)cpu["Name"];
                Description = (String)cpu["Caption"];
                AddressWidth = (UInt16)cpu["AddressWidth"];
                DataWidth = (UInt16)cpu["DataWidth"];
                // The value is first unboxed as UInt16 and then cast to the enum; a code without a
                // named member still casts and prints as its number.
                Architecture = (CpuArchitecture)(UInt16)cpu["Architecture"];
                SpeedMHz = (UInt32)cpu["MaxClockSpeed"];
                BusSpeedMHz = (UInt32)cpu["ExtClock"];
                // Multiplying by 1024UL widens to 64 bits before the product is formed, so large
                // values cannot overflow UInt32; e.g. 8192 becomes 8388608.
                L2Cache = (UInt32)cpu["L2CacheSize"] * 1024UL;
                L3Cache = (UInt32)cpu["L3CacheSize"] * 1024UL;
                Cores = (UInt32)cpu["NumberOfCores"];
                Threads = (UInt32)cpu["NumberOfLogicalProcessors"];

                // Replaces trademark markers with symbols and shrinks space runs: four spaces
                // become one and two become one, but three end as two, because one replace pass
                // turns the first two into one. Example: "X(R) Y(TM)" becomes "X® Y™".
                Name = Name.Replace("(TM)", "™").
                            Replace("(tm)", "™").
                            Replace("(R)", "®").
                            Replace("(r)", "®").
                            Replace("(C)", "©").
                            Replace("(c)", "©").
                            Replace("    ", " ").
                            Replace("  ", " ");
            }

            /// <summary>
            /// Members carry the numeric codes of the WMI Architecture property; 4, 7 and 8 have no
            /// member here.
            /// </summary>
            public enum CpuArchitecture : ushort
            {
                x86 = 0,
                MIPS = 1,
                Alpha = 2,
                PowerPC = 3,
                ARM = 5,
                ia64 = 6,
                x64 = 9
            }
        }

        /// <summary>
        /// Collects one MemoryInformationRec per Win32_PhysicalMemory instance; Banks is empty, not
        /// null, when the query returns none.
        /// </summary>
        public class MemoryInformation
        {
            public MemoryInformationRec[] Banks { get; private set; }

            public MemoryInformation()
            {
                var list = new List<MemoryInformationRec>();
                using var mc = new ManagementObjectSearcher("select * from Win32_PhysicalMemory");
                using var col = mc.Get();
                foreach (var mo in col.Cast<ManagementObject>())
                {
                    var pdc = mo.Properties;
                    MemoryInformationRec rec = new MemoryInformationRec();
                    // Walks the properties this object actually reports and copies only known
                    // names, so a property absent on this system leaves its field at the default,
                    // null for the nullable ones.
                    foreach (PropertyData pd in pdc)
                    {
                        switch (pd.Name)
                        {
                            case "Attributes":
                                rec.Attributes = (UInt32?)mo["Attributes"];
                                break;
                            case "BankLabel":
                                rec.BankLabel = (String)mo["BankLabel"];
                                break;
                            case "Capacity":
                                rec.Capacity = (UInt64?)mo["Capacity"];
                                break;
                            case "Caption":
                                rec.Caption = (String)mo["Caption"];
                                break;
                            case "ConfiguredClockSpeed":
                                rec.ConfiguredClockSpeed = (UInt32?)mo["ConfiguredClockSpeed"];
                                break;
                            case "ConfiguredVoltage":
                                rec.ConfiguredVoltage = (UInt32?)mo["ConfiguredVoltage"];
                                break;
                            case "CreationClassName":
                                rec.CreationClassName = (String)mo["CreationClassName"];
                                break;
                            case "DataWidth":
                                rec.DataWidth = (UInt16?)mo["DataWidth"];
                                break;
                            case "Description":
                                rec.Description = (String)mo["Description"];
                                break;
                            case "DeviceLocator":
                                rec.DeviceLocator = (String)mo["DeviceLocator"];
                                break;
                            case "FormFactor":
                                // A missing form factor or memory type is stored as 0, which is
                                // Unknown in FormFactors and Unkown in MemoryTypes.
                                rec.FormFactor = (FormFactors)((UInt16?)mo["FormFactor"] ?? 0);
                                break;
                            case "HotSwappable":
                                rec.HotSwappable = (Boolean?)mo["HotSwappable"];
                                break;
                            case "InstallDate":
                                // A missing install date becomes default(DateTime), since the
                                // field is not nullable.
                                rec.InstallDate = (DateTime?)mo["InstallDate"] ?? new DateTime();
                                break;
                            case "InterleaveDataDepth":
                                rec.InterleaveDataDepth = (UInt16?)mo["InterleaveDataDepth"];
                                break;
                            case "InterleavePosition":
                                rec.InterleavePosition = (UInt32?)mo["InterleavePosition"];
                                break;
                            case "Manufacturer":
                                rec.Manufacturer = (String)mo["Manufacturer"];
                                break;
                            case "MaxVoltage":
                                rec.MaxVoltage = (UInt32?)mo["MaxVoltage"];
                                break;
                            case "MemoryType":
                                rec.MemoryType = (MemoryTypes)((UInt16?)mo["MemoryType"] ?? 0);
                                break;
                            case "MinVoltage":
                                rec.MinVoltage = (UInt32?)mo["MinVoltage"];
                                break;
                            case "Model":
                                rec.Model = (String)mo["Model"];
                                break;
                            case "Name":
                                rec.Name = (String)mo["Name"];
                                break;
                            case "OtherIdentifyingInfo":
                                rec.OtherIdentifyingInfo = (String)mo["OtherIdentifyingInfo"];
                                break;
                            case "PartNumber":
                                rec.PartNumber = (String)mo["PartNumber"];
                                break;
                            case "PositionInRow":
                                rec.PositionInRow = (UInt32?)mo["PositionInRow"];
                                break;
                            case "PoweredOn":
                                rec.PoweredOn = (Boolean?)mo["PoweredOn"];
                                break;
                            case "Removable":
                                rec.Removable = (Boolean?)mo["Removable"];
                                break;
                            case "Replaceable":
                                rec.Replaceable = (Boolean?)mo["Replaceable"];
                                break;
                            case "SerialNumber":
                                rec.SerialNumber = (String)mo["SerialNumber"];
                                break;
                            case "SKU":
                                rec.SKU = (String)mo["SKU"];
                                break;
                            case "SMBIOSMemoryType":
                                rec.SMBIOSMemoryType = (UInt32?)mo["SMBIOSMemoryType"];
                                break;
                            case "Speed":
                                rec.Speed = (UInt32?)mo["Speed"];
                                break;
                            case "Status":
                                rec.Status = (String)mo["Status"];
                                break;
                            case "Tag":
                                rec.Tag = (String)mo["Tag"];
                                break;
                            case "TotalWidth":
                                rec.TotalWidth = (UInt16?)mo["TotalWidth"];
                                break;
                            case "TypeDetail":
                                UInt16? rawTypeDetail = (UInt16?)mo["TypeDetail"];
                                if (rawTypeDetail == null)
                                    break;

                                // Splits the bit mask into named flags in ascending value order;
                                // e.g. raw 132 (128 + 4) gives Unknown, then Synchronous. Bits
                                // without a member are dropped, and 0 gives an empty array because
                                // HasFlag of any nonzero flag against 0 is false.
                                TypeDetails td = (TypeDetails)rawTypeDetail;
                                var vTypeDetail = new List<TypeDetails>();
                                foreach (TypeDetails det in Enum.GetValues(typeof(TypeDetails)))
                                {
                                    if (td.HasFlag(det))
                                        vTypeDetail.Add(det);
                                }

                                rec.TypeDetail = vTypeDetail.ToArray();
                                break;
                            case "Version":
                                rec.Version = (String)mo["Version"];
                                break;
                        }
                    }
                    // MemoryInformationRec is a struct, so the copy filled above is what goes into
                    // the list.
                    list.Add(rec);
                }

                this.Banks = list.ToArray();
            }

            /// <summary>
            /// Sums Capacity over all banks, treating a missing capacity as 0; GatherSystemData
            /// divides this byte total by 1024³ for display.
            /// </summary>
            public UInt64 MaxMem()
            {
                UInt64 ret = 0;
                foreach (var Bank in Banks)
                {
                    ret += Bank.Capacity ?? 0;
                }
                return ret;
            }

            /// <summary>
            /// Each member is a single bit, so a raw TypeDetail value can be split into several
            /// members.
            /// </summary>
            [Flags]
            public enum TypeDetails : ushort
            {
                Reserved = 1,
                Other = 2,
                Unknown = 4,
                Fast_paged = 8,
                Static_column = 16,
                Pseudo_static = 32,
                RAMBUS = 64,
                Synchronous = 128,
                CMOS = 256,
                EDO = 512,
                Window_DRAM = 1024,
                Cache_DRAM = 2048,
                Non_volatile = 4096
            }

            public enum FormFactors : ushort
            {
                Unknown = 0,
                Other = 1,
                SIP = 2,
                DIP = 3,
                ZIP = 4,
                SOJ = 5,
                Proprietary = 6,
                SIMM = 7,
                DIMM = 8,
                TSOP = 9,
                PGA = 10,
                RIMM = 11,
                SODIMM = 12,
                SRIMM = 13,
                SMD = 14,
                SSMP = 15,
                QFP = 16,
                TQFP = 17,
                SOIC = 18,
                LCC = 19,
                PLCC = 20,
                BGA = 21,
                FPBGA = 22,
                LGA = 23
            }

            /// <summary>
            /// Members carry the numeric codes of the WMI MemoryType property; 23 has no member, so
            /// such a value prints as its number.
            /// </summary>
            public enum MemoryTypes : ushort
            {
                Unkown = 0,
                Other = 1,
                DRAM = 2,
                Synchronous_DRAM = 3,
                Cache_DRAM = 4,
                EDO = 5,
                EDRAM = 6,
                VRAM = 7,
                SRAM = 8,
                RAM = 9,
                ROM = 10,
                Flash = 11,
                EEPROM = 12,
                FEPROM = 13,
                EPROM = 14,
                CDRAM = 15,
                _3DRAM = 16,
                SDRAM = 17,
                SGRAM = 18,
                RDRAM = 19,
                DDR = 20,
                DDR2 = 21,
                DDR2_FB_DIMM = 22,
                DDR3 = 24,
                FBD2 = 25
            }

            /// <summary>
            /// Mutable struct with one field per copied property; nullable fields stay null when
            /// WMI omits the property or reports null.
            /// </summary>
            public struct MemoryInformationRec
            {
                public UInt32? Attributes;
                public String BankLabel;
                public UInt64? Capacity;
                public String Caption;
                public UInt32? ConfiguredClockSpeed;
                public UInt32? ConfiguredVoltage;
                public String CreationClassName;
                public UInt16? DataWidth;
                public String Description;
                public String DeviceLocator;
                public FormFactors FormFactor;
                public Boolean? HotSwappable;
                public DateTime InstallDate;
                public UInt16? InterleaveDataDepth;
                public UInt32? InterleavePosition;
                public String Manufacturer;
                public UInt32? MaxVoltage;
                public MemoryTypes MemoryType;
                public UInt32? MinVoltage;
                public String Model;
                public String Name;
                public String OtherIdentifyingInfo;
                public String PartNumber;
                public UInt32? PositionInRow;
                public Boolean? PoweredOn;
                public Boolean? Removable;
                public Boolean? Replaceable;
                public String SerialNumber;
                public String SKU;
                public UInt32? SMBIOSMemoryType;
                public UInt32? Speed;
                public String Status;
                public String Tag;
                public UInt16? TotalWidth;
                public TypeDetails[] TypeDetail;
                public String Version;
            }

        }
    }
}
