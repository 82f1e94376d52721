// Stand-in for the native grid-file (dfs2) library, which no registry serves here. A grid file is
// one JSON document: the header (projection, delete value, custom blocks, time axis in seconds),
// the grid size, the static items and the dynamic items with their values per time step. Values
// are kept as float; cell (i, j) is at [i + j * XCount], i running fastest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DHI.Generic.MikeZero.DFS
{
    public enum DfsSimpleType
    {
        Float,
        Double,
        Byte,
        Int,
        UInt,
        Short,
        UShort,
    }

    public enum DataValueType
    {
        Instantaneous,
    }

    public interface IDfsCustomBlock
    {
        string Name { get; }
        int Count { get; }
        float this[int index] { get; }
    }

    public interface IDfsEqCalendarAxis
    {
        DateTime StartDateTime { get; }
        double TimeStep { get; }
        DateTime EndDateTime();
        DateTime[] GetDateTimes();
    }

    public interface IDfsAxisEqD2
    {
        int XCount { get; }
        int YCount { get; }
    }

    public interface IDfsStaticItem
    {
        eumQuantity Quantity { get; }
        DfsSimpleType DataType { get; }
        float[] Data { get; }
    }

    public interface IDfsSimpleDynamicItemInfo
    {
        string Name { get; }
        eumQuantity Quantity { get; }
        int ItemNumber { get; }
    }

    public interface IDfsItemData2D<T>
    {
        T[] Data { get; }
        T this[int i, int j] { get; set; }
    }

    public interface IDfsFileStaticIO
    {
        IDfsStaticItem ReadStaticItemNext();
    }

    public class DfsCustomBlock : IDfsCustomBlock
    {
        public string Name { get; set; }
        public float[] Values { get; set; }
        public int Count => Values.Length;
        public float this[int index] => Values[index];
    }

    public class DfsEqCalendarAxis : IDfsEqCalendarAxis
    {
        public DateTime StartDateTime { get; set; }
        public double TimeStep { get; set; }
        public int NumberOfTimeSteps { get; set; }

        public DateTime EndDateTime()
        {
            return StartDateTime.AddSeconds(TimeStep * (NumberOfTimeSteps - 1));
        }

        public DateTime[] GetDateTimes()
        {
            return Enumerable.Range(0, NumberOfTimeSteps).Select(i => StartDateTime.AddSeconds(TimeStep * i)).ToArray();
        }
    }

    public class DfsFileInfo
    {
        public string Projection { get; set; }
        public float DeleteValueFloat { get; set; }
        public List<DfsCustomBlock> CustomBlocks { get; set; } = new List<DfsCustomBlock>();
        public DfsEqCalendarAxis TimeAxis { get; set; }
    }

    internal class DfsAxisEqD2 : IDfsAxisEqD2
    {
        public int XCount { get; set; }
        public int YCount { get; set; }
    }

    internal class DfsStaticItem : IDfsStaticItem
    {
        public eumQuantity Quantity { get; set; }
        public DfsSimpleType DataType { get; set; }
        public float[] Data { get; set; }
    }

    internal class DfsDynamicItem : IDfsSimpleDynamicItemInfo
    {
        public string Name { get; set; }
        public eumQuantity Quantity { get; set; }
        [JsonIgnore]
        public int ItemNumber { get; set; }
        public List<float[]> TimeSteps { get; set; } = new List<float[]>();
    }

    internal class DfsItemData2D : IDfsItemData2D<float>
    {
        private readonly int _xCount;

        public DfsItemData2D(float[] data, int xCount)
        {
            Data = data;
            _xCount = xCount;
        }

        public float[] Data { get; }

        public float this[int i, int j]
        {
            get { return Data[i + j * _xCount]; }
            set { Data[i + j * _xCount] = value; }
        }
    }

    public class DfsFactory
    {
        /// <summary>
        /// Times are in seconds, the one time unit the program uses.
        /// </summary>
        public DfsEqCalendarAxis CreateTemporalEqCalendarAxis(eumUnit timeUnit, DateTime startDateTime, double startTimeOffset, double timeStep)
        {
            // timeUnit is ignored here, and startTimeOffset is added into StartDateTime. The
            // library's axis keeps the time unit and the start offset as properties of their own.
            return new DfsEqCalendarAxis { StartDateTime = startDateTime.AddSeconds(startTimeOffset), TimeStep = timeStep };
        }
    }

    public static class DfsFileFactory
    {
        public static dfs123.IDfs2File Dfs2FileOpen(string filePath)
        {
            return new dfs123.Dfs2File(JsonSerializer.Deserialize<dfs123.Dfs2Document>(File.ReadAllText(filePath), dfs123.Dfs2File.JsonOptions), null);
        }
    }
}

namespace DHI.Generic.MikeZero.DFS.dfs123
{
    public interface IDfs123File : IDisposable
    {
        DfsFileInfo FileInfo { get; }
        IEnumerable<IDfsSimpleDynamicItemInfo> ItemInfo { get; }
        void Close();
    }

    public interface IDfs2File : IDfs123File
    {
        IDfsAxisEqD2 SpatialAxis { get; }
        IDfsItemData2D<float> ReadItemTimeStep(int itemNumber, int timestepIndex);
    }

    /// <summary>
    /// What a grid file holds on disk.
    /// </summary>
    internal class Dfs2Document
    {
        public DfsFileInfo FileInfo { get; set; } = new DfsFileInfo();
        public DfsAxisEqD2 SpatialAxis { get; set; }
        public List<DfsStaticItem> StaticItems { get; set; } = new List<DfsStaticItem>();
        public List<DfsDynamicItem> DynamicItems { get; set; } = new List<DfsDynamicItem>();
    }

    public class Dfs2File : IDfs2File, IDfsFileStaticIO
    {
        internal static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };
        private readonly Dfs2Document _document;
        /// <summary>
        /// Where Close writes a file made by Dfs2Builder; null for a file opened to read.
        /// </summary>
        private readonly string _filePath;
        private int _staticItemsRead;
        private bool _closed;

        internal Dfs2File(Dfs2Document document, string filePath)
        {
            _document = document;
            _filePath = filePath;
            for (int i = 0; i < document.DynamicItems.Count; i++)
            {
                document.DynamicItems[i].ItemNumber = i + 1;
            }
        }

        public DfsFileInfo FileInfo => _document.FileInfo;
        public IDfsAxisEqD2 SpatialAxis => _document.SpatialAxis;
        public IEnumerable<IDfsSimpleDynamicItemInfo> ItemInfo => _document.DynamicItems;

        public IDfsStaticItem ReadStaticItemNext()
        {
            return _document.StaticItems[_staticItemsRead++];
        }

        /// <summary>
        /// A copy, so that converting it in place leaves the file as it is.
        /// </summary>
        public IDfsItemData2D<float> ReadItemTimeStep(int itemNumber, int timestepIndex)
        {
            float[] data = _document.DynamicItems[itemNumber - 1].TimeSteps[timestepIndex];
            return new DfsItemData2D((float[])data.Clone(), _document.SpatialAxis.XCount);
        }

        public IDfsItemData2D<float> CreateEmptyItemData(int itemNumber)
        {
            return new DfsItemData2D(new float[_document.SpatialAxis.XCount * _document.SpatialAxis.YCount], _document.SpatialAxis.XCount);
        }

        public void WriteItemTimeStep(int itemNumber, int timestepIndex, double time, float[] data)
        {
            List<float[]> timeSteps = _document.DynamicItems[itemNumber - 1].TimeSteps;
            while (timeSteps.Count <= timestepIndex)
            {
                timeSteps.Add(null);
            }
            timeSteps[timestepIndex] = (float[])data.Clone();
            FileInfo.TimeAxis.NumberOfTimeSteps = Math.Max(FileInfo.TimeAxis.NumberOfTimeSteps, timestepIndex + 1);
        }

        public void Close()
        {
            if (_filePath != null)
            {
                File.WriteAllText(_filePath, JsonSerializer.Serialize(_document, JsonOptions));
            }
            _closed = true;
        }

        /// <summary>
        /// Closes the file unless Close already has.
        /// </summary>
        public void Dispose()
        {
            if (!_closed)
            {
                Close();
            }
        }
    }

    /// <summary>
    /// Titles and the data type tag are not kept: nothing reads them back.
    /// </summary>
    public class Dfs2Builder
    {
        private readonly Dfs2Document _document = new Dfs2Document();
        private Dfs2File _file;

        public static Dfs2Builder Create(string fileTitle, string applicationTitle, int applicationVersion)
        {
            return new Dfs2Builder();
        }

        public float DeleteValueFloat
        {
            get { return _document.FileInfo.DeleteValueFloat; }
            set { _document.FileInfo.DeleteValueFloat = value; }
        }

        public void SetDataType(int dataType)
        {
        }

        public void SetGeographicalProjection(string projection)
        {
            _document.FileInfo.Projection = projection;
        }

        public void SetTemporalAxis(DfsEqCalendarAxis timeAxis)
        {
            _document.FileInfo.TimeAxis = timeAxis;
        }

        public void SetSpatialAxis(IDfsAxisEqD2 spatialAxis)
        {
            _document.SpatialAxis = new DfsAxisEqD2 { XCount = spatialAxis.XCount, YCount = spatialAxis.YCount };
        }

        public void AddCustomBlock(DfsCustomBlock customBlock)
        {
            _document.FileInfo.CustomBlocks.Add(customBlock);
        }

        /// <summary>
        /// Every item's values are kept as float, whatever its data and value type.
        /// </summary>
        public void AddDynamicItem(string name, eumQuantity quantity, DfsSimpleType dataType, DataValueType valueType)
        {
            _document.DynamicItems.Add(new DfsDynamicItem { Name = name, Quantity = quantity });
        }

        public void CreateFile(string filePath)
        {
            _file = new Dfs2File(_document, filePath);
        }

        public Dfs2File GetFile()
        {
            return _file;
        }
    }
}
