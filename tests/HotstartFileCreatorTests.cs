using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DHI.Generic.MikeZero;
using DHI.Generic.MikeZero.DFS;
using DHI.Generic.MikeZero.DFS.dfs123;
using DHI.PFS;
using Xunit;

namespace HotstartFileGenerator.Tests
{
    public class HotstartFileCreatorTests : IDisposable
    {
        /// <summary>
        /// Every key ends with a newline, because _WriteSetup appends LogFolder straight after this
        /// text. Tests vary a key by Replace on its exact text, so the spacing here must match
        /// theirs. Hot_date and Hot_Time put the hot start at Midnight plus one hour, and Time_Step
        /// 1800 s puts the old fluxes half an hour earlier.
        /// </summary>
        private const string Settings = "Time_Step = 1800\nHot_date = 2020, 1, 1\nHot_Time = 1, 0, 0\nEnable_Flood_dry = 1\n" +
            "Dry = 0.005\nFlood = 0.01\nEpsflood = 0.002\n";
        private static readonly DateTime Midnight = new DateTime(2020, 1, 1);
        /// <summary>
        /// This is set per instance, and xUnit builds a new instance for each test, so every test
        /// gets its own folder for sources, setup, log and outputs.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("hotstart").FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        #region Source grids
        // 4 x 4 grids, cell c = i + 4 j, whose values are linear in t, the hours after Midnight, so
        // that a value interpolated between two saved steps is the same formula.
        private static float _Bathymetry(int c) => c == 1 ? 10 : -c; // cell 1 stands at the land level
        private static float _Depth(int c, double t) => (float)(2 + t);
        private static float _PFlux(int c, double t) => (float)(c + 10 * t);
        /// <summary>
        /// Q differs from P, so a swap of the two flux items in the output fails the asserts. At t
        /// = 1, cell 0 has P = 10 and Q = 110.
        /// </summary>
        private static float _QFlux(int c, double t) => (float)(100 + 2 * c + 10 * t);

        /// <summary>
        /// Three steps an hour apart from startHour, in the stand-in's file format.
        /// </summary>
        private string _WriteSource(string name, double startHour, string lengthUnit = "eumUmeter", string fluxUnit = "eumUm3PerSecPerM")
        {
            // Invariant culture keeps '.' as the decimal separator in the JSON, whatever the
            // machine's culture.
            string Values(Func<int, float> value) => "[" + string.Join(", ", Enumerable.Range(0, 16).Select(c => value(c).ToString(CultureInfo.InvariantCulture))) + "]";
            // Step s holds the values at startHour + s hours, which matches the time axis below: a
            // 3600 s step and three steps.
            string Item(string itemName, string item, string unit, Func<int, double, float> value) =>
                $"{{ \"Name\": \"{itemName}\", \"Quantity\": {{ \"Item\": \"{item}\", \"Unit\": \"{unit}\" }}, \"TimeSteps\": [" +
                string.Join(", ", Enumerable.Range(0, 3).Select(s => Values(c => value(c, startHour + s)))) + "] }";
            string path = Path.Combine(_folder, name);
            // With $$, single braces are literal JSON and {{...}} interpolates. :s gives the
            // sortable ISO form, which System.Text.Json reads back as a DateTime. The custom
            // block's fourth value, 10, equals cell 1's bathymetry.
            File.WriteAllText(path, $$"""
                {
                  "FileInfo": {
                    "DeleteValueFloat": -1e-35,
                    "CustomBlocks": [{ "Name": "M21_Misc", "Values": [0, 0, 0, 10, 0, 0, 0] }],
                    "TimeAxis": { "StartDateTime": "{{Midnight.AddHours(startHour):s}}", "TimeStep": 3600, "NumberOfTimeSteps": 3 }
                  },
                  "SpatialAxis": { "XCount": 4, "YCount": 4 },
                  "StaticItems": [{ "Quantity": { "Item": "eumIBathymetry", "Unit": "{{lengthUnit}}" }, "DataType": "Float", "Data": {{Values(_Bathymetry)}} }],
                  "DynamicItems": [
                    {{Item("H water depth", "eumIWaterDepth", lengthUnit, _Depth)}},
                    {{Item("P flux", "eumIFlowFlux", fluxUnit, _PFlux)}},
                    {{Item("Q flux", "eumIFlowFlux", fluxUnit, _QFlux)}}
                  ]
                }
                """);
            return path;
        }
        #endregion

        #region Setup, output and log
        /// <summary>
        /// Area n reads sources[n] and writes _Output(n), with J origin n + 3, K origin n + 5 and
        /// enclosing area n.
        /// </summary>
        private string _WriteSetup(string settings, params string[] sources)
        {
            // The text uses one target, one SETUP section and an AREA section per source. The
            // stub's parser ignores the // text after EndSect.
            StringBuilder pfs = new StringBuilder("[M21_HotstartFileGenerator]\n   [SETUP]\n");
            // The bars keep the folder path as one value even if it holds a comma, and the stub
            // drops them on read.
            pfs.Append($"Number_Area = {sources.Length}\n{settings}LogFolder = |{_folder}|\n");
            for (int n = 0; n < sources.Length; n++)
            {
                // Enclosing_Area n, J_origin n + 3 and K_origin n + 5 reappear at zero-based
                // positions 4 to 6 of output item 1.
                pfs.Append($"      [AREA]\nFile_name = |{sources[n]}|\nOutput_File = |{_Output(n)}|\n" +
                    $"J_origin = {n + 3}\nK_origin = {n + 5}\nEnclosing_Area = {n}\n      EndSect  // AREA\n");
            }
            pfs.Append("   EndSect  // SETUP\nEndSect  // M21_HotstartFileGenerator\n");
            string path = Path.Combine(_folder, "setup.pfs");
            File.WriteAllText(path, pfs.ToString());
            return path;
        }

        /// <summary>
        /// Output names count from 1, so area 0 writes hotstart1.dfs2.
        /// </summary>
        private string _Output(int n) => Path.Combine(_folder, $"hotstart{n + 1}.dfs2");

        /// <summary>
        /// setup.log is read from LogFolder, which _WriteSetup sets to the test folder.
        /// </summary>
        private string[] _Log() => File.ReadAllLines(Path.Combine(_folder, "setup.log"));

        /// <summary>
        /// Only time step 0 of each output item is checked.
        /// </summary>
        private static float[] _ReadItem(IDfs2File file, int itemNumber) => file.ReadItemTimeStep(itemNumber, 0).Data;

        private static void _AssertGrid(Func<int, double> expected, float[] actual)
        {
            // Values are compared as doubles within 1e-4. The expected values, such as (3 + 10) *
            // 0.3048, are computed in double, while the file stores float.
            Assert.Equal(Enumerable.Range(0, 16).Select(expected), actual.Select(x => (double)x), (x, y) => Math.Abs(x - y) < 1e-4);
        }
        #endregion

        [Fact]
        public void Start_IsRefusedByTheLicenceClient()
        {
            string setup = _WriteSetup(Settings);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main is called through the assembly's entry point, with the setup path as its
                // only argument; a refusal returns 1.
                Assert.Equal(1, typeof(HotstartFileCreator).Assembly.EntryPoint.Invoke(null, new object[] { new[] { setup } }));
            }
            finally
            {
                // Console.Out is process-wide, so it is restored even when the assert throws.
                Console.SetOut(console);
            }
            Assert.Equal("License error.", output.ToString().Trim());
        }

        [Fact]
        public void Execute_WritesAHotstartGridPerArea()
        {
            // Hot-start 01:00 is a saved step of the first source and halfway between two of the
            // second, which starts at 00:30. The old fluxes are those of 00:30, one Time_Step earlier.
            string setup = _WriteSetup(Settings, _WriteSource("a.dfs2", 0), _WriteSource("b.dfs2", 0.5));

            Assert.True(new HotstartFileCreator(setup).Execute());

            for (int n = 0; n < 2; n++)
            {
                IDfs2File output = DfsFileFactory.Dfs2FileOpen(_Output(n));
                // Both outputs start at the hot-start time, 01:00, although source b's steps fall
                // on the half hours.
                Assert.Equal(Midnight.AddHours(1), output.FileInfo.TimeAxis.StartDateTime);
                // Header, then 2 q[i,0] - q[i,1] along j = 0 (0 on land) and 2 p[0,j] - p[1,j]
                // along i = 0; the last cell is past the vector and gets the delete value.
                float[] boundary = Enumerable.Range(0, 4).Select(i => i == 1 ? 0 : 2 * _QFlux(i, 1) - _QFlux(i + 4, 1))
                    .Concat(Enumerable.Range(0, 4).Select(j => 2 * _PFlux(4 * j, 1) - _PFlux(4 * j + 1, 1))).ToArray();
                // Seven header values, 8 boundary values and the delete value fill 16 = 4 x 4
                // cells. For i = 0 the first boundary value is 2 * 110 - 118 = 102. Along i = 0 it
                // is 2 (4j + 10) - (4j + 11) = 4j + 9, so 9 at j = 0.
                Assert.Equal(new float[] { 1, 0.005f, 0.01f, 1, n, n + 3, n + 5 }.Concat(boundary).Append(-1e-35f), _ReadItem(output, 1));
                _AssertGrid(c => _Bathymetry(c), _ReadItem(output, 2));
                // Item 3 is depth plus bathymetry: 3 - c at 01:00, or 13 in cell 1.
                _AssertGrid(c => _Depth(c, 1) + _Bathymetry(c), _ReadItem(output, 3));
                _AssertGrid(c => _PFlux(c, 1), _ReadItem(output, 4));
                _AssertGrid(c => _QFlux(c, 1), _ReadItem(output, 5));
                // Items 6 and 7 are the fluxes one Time_Step (1800 s) before the hot start. For
                // source a, 00:30 falls between its steps 0 and 1.
                _AssertGrid(c => _PFlux(c, 0.5), _ReadItem(output, 6));
                _AssertGrid(c => _QFlux(c, 0.5), _ReadItem(output, 7));
                // Item 8 holds Epsflood, 0.002, in every cell.
                _AssertGrid(c => 0.002, _ReadItem(output, 8));
            }
        }

        [Fact]
        public void Execute_LogsEveryProblemOfTheSetup()
        {
            string missing = Path.Combine(_folder, "missing.dfs2");
            string setup = _WriteSetup(Settings.Replace("Time_Step = 1800", "Time_Step = 0"), missing);

            Assert.False(new HotstartFileCreator(setup).Execute());

            // Both problems are logged in the order found, so checking goes on after the first
            // one.
            Assert.Equal(new[] { "Time step should be greater than 0.", $"File {missing} does not exist." }, _Log());
        }

        [Fact]
        public void Execute_RefusesAHotstartOutsideTheSourceTimeSpan()
        {
            string source = _WriteSource("a.dfs2", 0);
            // 02:30 falls after the source's last step at 02:00, which is three steps an hour
            // apart from 00:00.
            string setup = _WriteSetup(Settings.Replace("Hot_Time = 1, 0, 0", "Hot_Time = 2, 30, 0"), source);

            Assert.False(new HotstartFileCreator(setup).Execute());

            Assert.Equal(new[] { $"The date time of dfs file {source} does not covert the hot-start date time." }, _Log());
            // A refused area leaves no output file.
            Assert.False(File.Exists(_Output(0)));
        }

        [Fact]
        public void Execute_WithoutFloodingAndDrying_LeavesOutTheDryingDepth()
        {
            string setup = _WriteSetup(Settings.Replace("Enable_Flood_dry = 1", "Enable_Flood_dry = 0"), _WriteSource("a.dfs2", 0));

            Assert.True(new HotstartFileCreator(setup).Execute());

            IDfs2File output = DfsFileFactory.Dfs2FileOpen(_Output(0));
            Assert.Equal(7, output.ItemInfo.Count());
            // Header position 3 holds the flood-dry flag: 0 here, 1 in the main test.
            Assert.Equal(0, _ReadItem(output, 1)[3]);
        }

        [Fact]
        public void Execute_LogsAMissingKeyAndUsesItsDefault()
        {
            // Only the exact text "Dry = 0.005\n" is removed. Enable_Flood_dry stays, since its
            // lowercase "dry" does not match.
            string setup = _WriteSetup(Settings.Replace("Dry = 0.005\n", ""), _WriteSource("a.dfs2", 0));

            Assert.True(new HotstartFileCreator(setup).Execute());

            // A missing key is logged but does not fail the run, so the success line follows it.
            Assert.Equal(new[] { "Reading parameter 'Dry' error.", "Generating hot-start file(s) succeed." }, _Log());
            // Header position 1, the Dry value, falls back to 0.
            Assert.Equal(0, _ReadItem(DfsFileFactory.Dfs2FileOpen(_Output(0)), 1)[1]);
        }

        [Fact]
        public void Execute_ConvertsASourceInFeetToSI()
        {
            string setup = _WriteSetup(Settings, _WriteSource("a.dfs2", 0, "eumUfeet", "eumUft3PerSecPerFt"));

            Assert.True(new HotstartFileCreator(setup).Execute());

            IDfs2File output = DfsFileFactory.Dfs2FileOpen(_Output(0));
            // ElementAt(1) is item 2, the bathymetry grid, now in metres.
            Assert.Equal(eumUnit.eumUmeter, output.ItemInfo.ElementAt(1).Quantity.Unit);
            _AssertGrid(c => _Bathymetry(c) * 0.3048, _ReadItem(output, 2));
            // Depth and bathymetry are summed in feet and then converted, so the sum scales by
            // 0.3048 as one value.
            _AssertGrid(c => (_Depth(c, 1) + _Bathymetry(c)) * 0.3048, _ReadItem(output, 3));
            // 1 ft³/s/ft is 0.3048³ / 0.3048 = 0.3048² m³/s/m.
            _AssertGrid(c => _PFlux(c, 1) * 0.3048 * 0.3048, _ReadItem(output, 4));
        }

        [Fact]
        public void PfsWriteClob_KeepsUnsignedValues()
        {
            string path = Path.Combine(_folder, "clob.pfs");
            File.WriteAllText(path, "");
            // An empty file loads as a root with no section open, so the stub writes the keyword
            // below at root level.
            IntPtr root = PFSDllWrapper.pfsLoadFile(path, true);

            // uint.MaxValue, 4294967295, is above int.MaxValue, so reading it back shows it was
            // not wrapped on the way.
            PFSWrapper.PfsWriteClob(root, "Values", 7, uint.MaxValue);

            IntPtr clob = PFSWrapper.PfsGetParam(root, "Values", 1, 1);
            // In the stub a clob is a queue, so values must be read in the order written: the int
            // first, then the uint.
            Assert.Equal(7, PFSWrapper.PfsReadClob<int>(clob));
            Assert.Equal(uint.MaxValue, PFSWrapper.PfsReadClob<uint>(clob));
        }
    }
}
