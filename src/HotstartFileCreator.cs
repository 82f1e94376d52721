/*
 * Reads a PFS setup file and, for each AREA section it lists, builds a dfs2 hotstart file with one
 * timestep from a dfs2 result file. Execute drives the work: it checks the PFS path, has _ReadPfs
 * fill the shared fields and _lstArea, runs _ValidationPfs, then calls _BuildHotstartFile once per
 * area. _BuildHotstartFile copies the source grid, projection, delete value and custom blocks into
 * a new file. It reads or interpolates depth and fluxes at the hotstart time, converts them to SI
 * for computing and back to user units before writing, and packs settings and edge fluxes into a
 * misc item. Messages from every stage go into _msgLog, which Execute writes to a log named after
 * the PFS file. Neither _lstArea nor _msgLog is ever cleared, so each Execute call appends to what
 * earlier calls left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DHI.Generic.MikeZero;
using DHI.Generic.MikeZero.DFS;
using DHI.Generic.MikeZero.DFS.dfs123;
using DHI.PFS;

namespace HotstartFileGenerator
{
    public class HotstartFileCreator
    {
        #region Members
        /// <summary>
        /// Step of the output time axis, in seconds. Also the offset back from the hotstart time
        /// used for the "old" fluxes. Validation requires it to be greater than 0.
        /// </summary>
        private float _timestep;
        /// <summary>
        /// Count of AREA sections to read, numbered from 1. Validation requires at least 1.
        /// </summary>
        private int _number_area;
        /// <summary>
        /// Built from Hot_date and Hot_Time. It is the output's start time and the instant sampled
        /// from each source file.
        /// </summary>
        private DateTime _hotstartDatetime;
        /// <summary>
        /// True only when Enable_Flood_dry reads exactly 1. It adds the eighth output item and sets
        /// misc slot 3.
        /// </summary>
        private bool _enableDrying;
        /// <summary>
        /// Written unchanged into misc slot 1.
        /// </summary>
        private float _dryingValue;
        /// <summary>
        /// Written unchanged into misc slot 2.
        /// </summary>
        private float _floodingValue;
        /// <summary>
        /// Value written to every cell of the "Drying depth" item.
        /// </summary>
        private float _epsFlooding;
        /// <summary>
        /// Folder for the log. When null it is treated as empty, so the log path is just the file
        /// name.
        /// </summary>
        private string _logFileFolder;
        private string _pfsFilePath;
        /// <summary>
        /// Gets one entry per AREA section that is found. Missing sections are skipped, so it can
        /// hold fewer than _number_area entries.
        /// </summary>
        private List<Area> _lstArea = new List<Area>();
        /// <summary>
        /// Per-area input and output paths plus the three integers that _FillMiscData copies into
        /// misc slots 4 to 6.
        /// </summary>
        internal class Area
        {
            public string ResultFile { get; set; }
            public string OutFile { get; set; }
            public Int32 JOrigin { get; set; }
            public Int32 KOrigin { get; set; }
            public Int32 EnclosingArea { get; set; }
        }
        /// <summary>
        /// Collects read errors, validation failures, build errors and exception messages. Execute
        /// writes them out at its end.
        /// </summary>
        private List<string> _msgLog = new List<string>();
        #endregion
        #region Methods
        /// <summary>
        /// Only stores the path. Nothing is read until Execute runs.
        /// </summary>
        public HotstartFileCreator(string pfsPath)
        {
            _pfsFilePath = pfsPath;
        }
        #region Create hot start file
        /// <summary>
        /// Create hot start
        /// </summary>
        /// <returns></returns>
        public bool Execute()
        {
            // Overall result. Once false it stays false, but later areas are still built.
            bool b = true;
            //Check exist pfs
            if (!File.Exists(_pfsFilePath))
            {
                _msgLog.Add("Pfs file does not exist");
                b = false;
            }
            else
            {
                List<string> errInfo = new List<string>();
                //Read pfs file
                bool isRead = _ReadPfs(_pfsFilePath, errInfo);
                // Read errors are logged even when reading succeeds.
                _msgLog.AddRange(errInfo);
                if (!isRead)
                {
                    b = false;
                }
                else
                {
                    b = _ValidationPfs();
                    //Generate hot start file
                    if (b)
                    {
                        // A failed area does not stop the loop, so each remaining area still gets
                        // its own file.
                        foreach (Area area in _lstArea)
                        {
                            if (!_BuildHotstartFile(area.ResultFile, area.OutFile, area.JOrigin, area.KOrigin, area.EnclosingArea))
                            {
                                b = false;
                            }
                        }
                    }
                }
            }
            if (b)
            {
                _msgLog.Add("Generating hot-start file(s) succeed.");
            }
            // On success the success message is always present, so a log is always written then.
            // Example: a PFS named setup.pfs with LogFolder D:\logs gives D:\logs\setup.log.
            if(_msgLog.Count > 0 && !string.IsNullOrEmpty(_pfsFilePath)) {
                string logFileName = Path.GetFileName(_pfsFilePath);
                string fileName = Path.ChangeExtension(logFileName, "log");
                string logPath = Path.Combine(_logFileFolder ?? string.Empty, fileName);
                Logger.GetLogger().Log(logPath, _msgLog);
            }
            return b;
        }
        /// <summary>
        /// Read pfs file
        /// </summary>
        /// <param name="pfsPath"></param>
        /// <param name="errInfo"></param>
        /// <returns></returns>
        private bool _ReadPfs(string pfsPath, List<string> errInfo)
        {
            // Stays false unless the SETUP section is found. Once it is found, the result is true
            // however many parameters were missing.
            bool b = false;
            if (!File.Exists(pfsPath))
            {
                return b;
            }
            IntPtr handle = PFSDllWrapper.pfsLoadFile(pfsPath, true);
            if (handle != IntPtr.Zero)
            {
                // Only the first target named M21_HotstartFileGenerator is used, and SETUP is
                // taken from it.
                IntPtr target = PFSDllWrapper.pfsTargetByNameNum(handle, "M21_HotstartFileGenerator", 1);
                IntPtr setupData = PFSDllWrapper.pfsSectionByNameNum(target, "SETUP", 1);
                if (setupData != IntPtr.Zero)
                {
                    bool isError = false;
                    // The default argument also fixes the generic type. For example, 1 reads an
                    // int and 1f reads a float.
                    _number_area = _ReadParam(setupData, "Number_Area", 1, out isError);
                    if (isError)
                    {
                        errInfo.Add(string.Format("Reading parameter '{0}' error.", "Number_Area"));
                    }
                    _timestep = _ReadParam(setupData, "Time_Step", 1f, out isError);
                    if (isError)
                    {
                        errInfo.Add(string.Format("Reading parameter '{0}' error.", "Time_Step"));
                    }
                    // Date and time parts are read without any error reporting. Absent parts take
                    // the defaults in _ReadHotstartDatetime.
                    _hotstartDatetime = _ReadHotstartDatetime(setupData, "Hot_date", "Hot_Time");
                    Int32 enableDrying = _ReadParam(setupData, "Enable_Flood_dry", 1, out isError);
                    if (isError)
                    {
                        errInfo.Add(string.Format("Reading parameter '{0}' error.", "Enable_Flood_dry"));
                    }
                    // Any value other than 1, including the default used when the key is missing,
                    // leaves drying disabled.
                    _enableDrying = enableDrying == 1 ? true : false;
                    _dryingValue = _ReadParam(setupData, "Dry", 0f, out isError);
                    if (isError)
                    {
                        errInfo.Add(string.Format("Reading parameter '{0}' error.", "Dry"));
                    }
                    _floodingValue = _ReadParam(setupData, "Flood", 0f, out isError);
                    if (isError)
                    {
                        errInfo.Add(string.Format("Reading parameter '{0}' error.", "Flood"));
                    }
                    _epsFlooding = _ReadParam(setupData, "Epsflood", 0f, out isError);
                    if (isError)
                    {
                        errInfo.Add(string.Format("Reading parameter '{0}' error.", "Epsflood"));
                    }
                    _logFileFolder = PFSWrapper.PfsReadFilename(setupData, "LogFolder", 1, 1, "");
                    // Sections are looked up by 1-based occurrence, so AREA number i+1 feeds list
                    // position i when none are missing.
                    for (int i = 0; i < _number_area; i++)
                    {
                        IntPtr area = PFSWrapper.PfsGetSection(setupData, "AREA", i + 1);
                        if (area != IntPtr.Zero)
                        {
                            Area data = new Area();
                            data.ResultFile = PFSWrapper.PfsReadFilename(area, "File_name", 1, 1, "");
                            data.OutFile = PFSWrapper.PfsReadFilename(area, "Output_File", 1, 1, "");
                            data.JOrigin = _ReadParam(area, "J_origin", 0, out isError);
                            if (isError)
                            {
                                errInfo.Add(string.Format("Reading parameter '{0}' error.", "J_origin"));
                            }
                            data.KOrigin = _ReadParam(area, "K_origin", 0, out isError);
                            if (isError)
                            {
                                errInfo.Add(string.Format("Reading parameter '{0}' error.", "K_origin"));
                            }
                            data.EnclosingArea = _ReadParam(area, "Enclosing_Area", 0, out isError);
                            if (isError)
                            {
                                errInfo.Add(string.Format("Reading parameter '{0}' error.", "Enclosing_Area"));
                            }
                            _lstArea.Add(data);
                        }
                    }
                    b = true;
                }
            }
            return b;
        }
        /// <summary>
        /// Validate pfs properties
        /// </summary>
        /// <returns></returns>
        private bool _ValidationPfs()
        {
            // Every check runs and logs, so a single pass reports all problems instead of only the
            // first.
            bool b = true;
            if(_number_area <1)
            {
                _msgLog.Add("Number of area should be greater than 0.");
                b = false;
            }
            if (_timestep <= 0)
            {
                _msgLog.Add("Time step should be greater than 0.");
                b = false;
            }           
            // Only the input result files are checked. Output paths are not checked here.
            foreach (Area area in _lstArea)
            {
                if (!File.Exists(area.ResultFile))
                {
                    _msgLog.Add(string.Format("File {0} does not exist.", area.ResultFile));
                    b = false;
                }
            }
            return b;
        }       
        /// <summary>
        /// Read hot start date
        /// </summary>
        /// <param name="pfsFile"></param>
        /// <param name="keyNameDate"></param>
        /// <param name="keyNameTm"></param>
        /// <returns></returns>
        private DateTime _ReadHotstartDatetime(IntPtr pfsFile, string keyNameDate, string keyNameTm)
        {
            // These defaults stand for any date or time component whose keyword value is absent.
            int year = 1900, month = 1, day = 1;
            int hour = 0, min = 0, sec = 0;
            IntPtr subHandleDateYear, subHandleDateMonth, subHandleDateDay;
            IntPtr subHandleTimeHour, subHandleTimeMin, subHandleTimeSec;
            if (pfsFile != IntPtr.Zero)
            {
                // Year, month and day are values 1 to 3 of the first occurrence of the date
                // keyword. Hour, minute and second come the same way from the time keyword.
                subHandleDateYear = PFSWrapper.PfsGetParam(pfsFile, keyNameDate, 1, 1);
                if (subHandleDateYear != IntPtr.Zero)
                {
                    year = PFSWrapper.PfsReadParam(subHandleDateYear, 1900);
                }
                subHandleDateMonth = PFSWrapper.PfsGetParam(pfsFile, keyNameDate, 1, 2);
                if (subHandleDateMonth != IntPtr.Zero)
                {
                    month = PFSWrapper.PfsReadParam(subHandleDateMonth, 1);
                }

                subHandleDateDay = PFSWrapper.PfsGetParam(pfsFile, keyNameDate, 1, 3);
                if (subHandleDateDay != IntPtr.Zero)
                {
                    day = PFSWrapper.PfsReadParam(subHandleDateDay, 1);
                }

                subHandleTimeHour = PFSWrapper.PfsGetParam(pfsFile, keyNameTm, 1, 1);
                if (subHandleTimeHour != IntPtr.Zero)
                {
                    hour = PFSWrapper.PfsReadParam(subHandleTimeHour, 0);
                }
                subHandleTimeMin = PFSWrapper.PfsGetParam(pfsFile, keyNameTm, 1, 2);
                if (subHandleTimeMin != IntPtr.Zero)
                {
                    min = PFSWrapper.PfsReadParam(subHandleTimeMin, 0);
                }

                subHandleTimeSec = PFSWrapper.PfsGetParam(pfsFile, keyNameTm, 1, 3);
                if (subHandleTimeSec != IntPtr.Zero)
                {
                    sec = PFSWrapper.PfsReadParam(subHandleTimeSec, 0);
                }
            }

            // The DateTime constructor throws for out-of-range parts, such as month 13. Nothing
            // catches that between here and Execute's caller.
            return new DateTime(year, month, day, hour, min, sec);
        }

        /// <summary>
        /// Read value of a key word
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="section"></param>
        /// <param name="keyWord"></param>
        /// <param name="deaultValue"></param>
        /// <returns></returns>
        private T _ReadParam<T>(IntPtr section, string keyWord, T deaultValue, out bool isError)
        {
            // Reads only the first value of the first occurrence of the keyword. isError is set
            // only when that value is absent, and the default is returned then.
            T res = deaultValue;
            isError = false;
            IntPtr subHandleParam = PFSWrapper.PfsGetParam(section, keyWord, 1, 1);

            if (subHandleParam != IntPtr.Zero)
            {
                res = PFSWrapper.PfsReadParam(subHandleParam, deaultValue);
            }
            else
            {
                isError = true;
            }
            return res;
        }
        private eumQuantity _CreateEnumQuantityUserUnit(eumItem eumItemKey)
        {
            // Returns UnDefined when no user unit is known for the item. Callers compare against
            // UnDefined to abort the build.
            eumQuantity eumQuantityInstance = eumQuantity.UnDefined;
            int userUnitId = -1;
            if (EUMWrapper.eumGetItemUserUnit((int)eumItemKey, out userUnitId))
            {
                eumQuantityInstance = eumQuantity.Create(eumItemKey, (eumUnit)userUnitId);
            }
            return eumQuantityInstance;
        }
        private bool _ConvertDataFromFileUnitToSI(IDfs2File fileSrc, int srcItemNo, eumItem toItemKey, float[] datas, float deleteValue)
        {
            // Finds the source item by its number and hands its stored quantity to the overload
            // below.
            IDfsSimpleDynamicItemInfo itemInfoSrc = fileSrc.ItemInfo.First(x => x.ItemNumber == srcItemNo);
            int unitSeq = -1;
            string quantity = null;
            EUMWrapper.eumGetItemUnitSeq((int)toItemKey, 1, out unitSeq, out quantity);
            if (itemInfoSrc != null)
            {
                _ConvertDataFromFileUnitToSI(itemInfoSrc.Quantity, toItemKey, datas, deleteValue);
            }
            return false;
        }

        /// <summary>
        /// Converts in place from the source quantity's unit to unit sequence 1 of the target item.
        /// Cells equal to deleteValue are passed through to the conversion call. Nothing happens,
        /// and false is returned, when any input is null or undefined.
        /// </summary>
        private bool _ConvertDataFromFileUnitToSI(eumQuantity srcQuantity, eumItem toItemKey, float[] datas, float deleteValue)
        {
            bool b = false;
            if (srcQuantity != null && datas != null && toItemKey != eumItem.eumIItemUndefined)
            {
                int unitSeq = -1;
                string quantity = null;
                EUMWrapper.eumGetItemUnitSeq((int)toItemKey, 1, out unitSeq, out quantity);
                b = EUMWrapper.eumConvertItemArrayF(srcQuantity.UnitInt, unitSeq, datas, datas.Length, deleteValue);
            }
            return b;
        }
        /// <summary>
        /// Converts in place from unit sequence 1 of the item to the user unit. It reverses the
        /// step above just before data is written. Returns false when the unit lookup fails,
        /// leaving the data untouched.
        /// </summary>
        private bool _ConvertToUserUnit(eumItem itemKey, float[] datas, float deleteValue)
        {
            int unitSeq = -1;
            string quantity = null;
            bool b = EUMWrapper.eumGetItemUnitSeq((int)itemKey, 1, out unitSeq, out quantity);
            if (!b)
            {
                return false;
            }
            return EUMWrapper.eumConvertItemArrayToUserUnitF((int)itemKey, unitSeq, datas, datas.Length, deleteValue);
        }
        #endregion
        #region Create hot start
        /// <summary>
        /// Returns true only when all items are written. Each precondition failure logs a message,
        /// except a missing input file. Any exception is caught and its message logged.
        /// </summary>
        private bool _BuildHotstartFile(string inputFilePath, string outputFile, Int32 jOrigin, Int32 kOrigin, Int32 enclosingArea)
        {
            bool success = false;
            try
            {
                #region Valiation parameters
                if (!File.Exists(inputFilePath))
                {
                    return false;
                }
                #endregion

                #region Init common variables
                using IDfs2File originDfs2 = DfsFileFactory.Dfs2FileOpen(inputFilePath);
                DfsFactory fact = new DfsFactory();

                // Title, application name, version and data type are fixed values here. They are
                // not copied from the source.
                Dfs2Builder dfs2Builder = Dfs2Builder.Create(@"File Title", @"Grid editor", 1);
                dfs2Builder.SetDataType(11);
                dfs2Builder.SetGeographicalProjection(originDfs2.FileInfo.Projection);
                // The output axis starts at the hotstart time with step _timestep. Only timestep 0
                // is ever written.
                dfs2Builder.SetTemporalAxis(fact.CreateTemporalEqCalendarAxis(eumUnit.eumUsec,
                    _hotstartDatetime, 0, _timestep));

                // Output uses the same grid as the source, so cell indexes match one for one in
                // every copy below.
                dfs2Builder.SetSpatialAxis(originDfs2.SpatialAxis);
                dfs2Builder.DeleteValueFloat = originDfs2.FileInfo.DeleteValueFloat;
                float orginDeleteValue = originDfs2.FileInfo.DeleteValueFloat;


                // Copying the custom blocks carries M21_Misc and any others into the output
                // unchanged.
                foreach (var item in originDfs2.FileInfo.CustomBlocks)//Copy custom block
                {
                    dfs2Builder.AddCustomBlock(item);
                }

                #endregion

                #region Read bathymetry
                // The first static item must be bathymetry. Its values become output item 2.
                IDfsStaticItem bathItem = ((IDfsFileStaticIO)originDfs2).ReadStaticItemNext();
                if (bathItem.Quantity.Item != eumItem.eumIBathymetry)
                {
                    _msgLog.Add("Static item is not bathymetry");
                    return false;
                }
                #endregion

                #region Read field "Block Keeping Some Area Data"
                float landValue = 0;
                // M21_Misc must hold exactly 7 values. Element 3 is the land threshold: cells
                // whose bathymetry is at or above it count as land in _FillMiscData.
                IDfsCustomBlock miscBlock = originDfs2.FileInfo.CustomBlocks.ToList().Find(x => x.Name == "M21_Misc");
                if (miscBlock != null && miscBlock.Count == 7)
                {
                    landValue = (float)miscBlock[3];
                }
                else
                {
                    _msgLog.Add("Invalid M21_Misc block");
                    return false;
                }
                #endregion Read field "Block Keeping Some Area Data"

                #region Add dynamic item
                // The cast needs an equidistant calendar axis in the source. Any other axis
                // throws, and the catch below logs it.
                IDfsEqCalendarAxis inputTimeAxis = (IDfsEqCalendarAxis)originDfs2.FileInfo.TimeAxis;
                // The hotstart time may equal the start or end time. Because of this, when it is
                // not on a step, index + 1 always exists for interpolation.
                if (inputTimeAxis.StartDateTime > _hotstartDatetime ||
                   inputTimeAxis.EndDateTime() < _hotstartDatetime)
                {
                    _msgLog.Add(string.Format("The date time of dfs file {0} does not covert the hot-start date time.", inputFilePath));
                    return false;
                }

                // Item order fixes the numbers used below: 1 misc, 2 bathymetry, 3 surface
                // elevation, 4 P-flux, 5 Q-flux, 6 old P-flux, 7 old Q-flux, and 8 drying depth
                // only when drying is enabled.
                dfs2Builder.AddDynamicItem("Misc scalars", eumQuantity.Create(eumItem.eumIItemUndefined, eumUnit.eumUUnitUndefined),
                    DfsSimpleType.Float, DataValueType.Instantaneous);

                eumQuantity bathQuantityUserUnit = _CreateEnumQuantityUserUnit(eumItem.eumIBathymetry);
                if (bathQuantityUserUnit == eumQuantity.UnDefined)
                {
                    _msgLog.Add("Can't create bathymetry quantity.");
                    return false;
                }
                dfs2Builder.AddDynamicItem("Bathymetry", bathQuantityUserUnit, bathItem.DataType, DataValueType.Instantaneous);

                eumQuantity surfaceElQuantityUserUnit = _CreateEnumQuantityUserUnit(eumItem.eumISurfaceElevation);
                if (surfaceElQuantityUserUnit == eumQuantity.UnDefined)
                {
                    _msgLog.Add("Can't create Surface elevation quantity.");
                    return false;
                }
                dfs2Builder.AddDynamicItem("Surface elevation", surfaceElQuantityUserUnit, DfsSimpleType.Float, DataValueType.Instantaneous);

                eumQuantity fluxQuantityUserUnit = _CreateEnumQuantityUserUnit(eumItem.eumIFlowFlux);
                if (fluxQuantityUserUnit == eumQuantity.UnDefined)
                {
                    _msgLog.Add("Can't create flux quantity.");
                    return false;
                }
                dfs2Builder.AddDynamicItem("P-flux", fluxQuantityUserUnit, DfsSimpleType.Float, DataValueType.Instantaneous);
                dfs2Builder.AddDynamicItem("Q-flux", fluxQuantityUserUnit, DfsSimpleType.Float, DataValueType.Instantaneous);
                dfs2Builder.AddDynamicItem("Old p-flux", fluxQuantityUserUnit, DfsSimpleType.Float, DataValueType.Instantaneous);
                dfs2Builder.AddDynamicItem("Old q-flux", fluxQuantityUserUnit, DfsSimpleType.Float, DataValueType.Instantaneous);

                // This quantity is checked even when drying is disabled, so a failure aborts the
                // build either way.
                eumQuantity dryingDepthQuantityUserUnit = _CreateEnumQuantityUserUnit(eumItem.eumIWaterDepth);
                if (dryingDepthQuantityUserUnit == eumQuantity.UnDefined)
                {
                    _msgLog.Add("Can't create drying depth quantity.");
                    return false;
                }
                if (_enableDrying)
                {
                    dfs2Builder.AddDynamicItem("Drying depth", dryingDepthQuantityUserUnit, DfsSimpleType.Float, DataValueType.Instantaneous);
                }

                // The file must be created before GetFile returns a writable file.
                dfs2Builder.CreateFile(outputFile);
                #endregion

                using Dfs2File outputFullfile = dfs2Builder.GetFile();

                #region Calculate Data
                IDfsAxisEqD2 spatialAxis = originDfs2.SpatialAxis as IDfsAxisEqD2;
                int hotstartindexTm;
                // Index is the elapsed time divided by the source step, truncated. Example: source
                // step 3600 s and hotstart 5400 s after start give index 1, not on a step, so
                // steps 1 and 2 are blended. At 7200 s it gives index 2, exactly on a step.
                bool isAtTimestep = _CalculateHotstartTimestepIndex(inputTimeAxis.StartDateTime, _hotstartDatetime, inputTimeAxis.TimeStep, out hotstartindexTm);
                var miscData = outputFullfile.CreateEmptyItemData(1) as IDfsItemData2D<float>;

                #region Bathyemtry
                var bathData = outputFullfile.CreateEmptyItemData(2) as IDfsItemData2D<float>;
                for (int i = 0; i < spatialAxis.XCount * spatialAxis.YCount; i++)
                {
                    // The static bathymetry is copied cell by cell, then converted in place to
                    // unit sequence 1.
                    bathData.Data[i] = (float)bathItem.Data.GetValue(i);
                }
                _ConvertDataFromFileUnitToSI(bathItem.Quantity, eumItem.eumIBathymetry, bathData.Data, orginDeleteValue);
                #endregion

                #region Eta
                // The first item of type water depth whose name contains "water",
                // case-insensitive. The result is 0 when none matches.
                int itemNumWaterDepth = _ReadDynamicItemNumberByNameAndEumType(originDfs2, "water", eumItem.eumIWaterDepth);
                DateTime[] dateTimes = inputTimeAxis.GetDateTimes();
                DateTime preDatetime = dateTimes[hotstartindexTm];
                DateTime nextDatetime = preDatetime;
                // Next stays equal to pre when the hotstart time falls on a step or on the last
                // step.
                if (hotstartindexTm != (dateTimes.Length - 1) && !isAtTimestep)
                {
                    nextDatetime = dateTimes[hotstartindexTm + 1];
                }
                var surEtaData = outputFullfile.CreateEmptyItemData(3) as IDfsItemData2D<float>;
                _FillData(surEtaData, eumItem.eumIWaterDepth, _hotstartDatetime, spatialAxis.XCount, spatialAxis.YCount,
                    originDfs2, isAtTimestep, hotstartindexTm, itemNumWaterDepth, preDatetime, nextDatetime);
                if (surEtaData != null)
                {
                    for (int i = 0; i < spatialAxis.XCount * spatialAxis.YCount; i++)
                    {
                        // Surface elevation is formed as depth plus bathymetry, cell by cell, with
                        // both already in the same unit.
                        surEtaData.Data[i] += bathData.Data[i];
                    }
                }
                #endregion

                #region Read p-flux, q-flux
                var pFluxData = outputFullfile.CreateEmptyItemData(4) as IDfsItemData2D<float>;
                int itemNumPflux = _ReadDynamicItemNumberByNameAndEumType(originDfs2, "P flux", eumItem.eumIFlowFlux);
                _FillData(pFluxData, eumItem.eumIFlowFlux, _hotstartDatetime, spatialAxis.XCount, spatialAxis.YCount,
                    originDfs2, isAtTimestep, hotstartindexTm, itemNumPflux, preDatetime, nextDatetime);

                var qFluxData = outputFullfile.CreateEmptyItemData(5) as IDfsItemData2D<float>;
                int itemNumQflux = _ReadDynamicItemNumberByNameAndEumType(originDfs2, "Q flux", eumItem.eumIFlowFlux);
                _FillData(qFluxData, eumItem.eumIFlowFlux, _hotstartDatetime, spatialAxis.XCount, spatialAxis.YCount,
                    originDfs2, isAtTimestep, hotstartindexTm, itemNumQflux, preDatetime, nextDatetime);
                #endregion

                #region Read old p-flux, old q-flux
                // The old fluxes are sampled _timestep seconds before the hotstart time. If that
                // instant is not strictly after the source start, step 0 is used as an exact step.
                // Example: a 30 s step with hotstart 20 s after start reads step 0.
                int oldHotstartTimestepIndex = 0;
                bool oldIsAtTimestep = true;
                DateTime preDatetimeHotstartOld = inputTimeAxis.StartDateTime;
                if (_hotstartDatetime.Ticks - (long)(_timestep * TimeSpan.TicksPerSecond) > inputTimeAxis.StartDateTime.Ticks)
                {
                    preDatetimeHotstartOld = _hotstartDatetime.Subtract(new TimeSpan((long)(TimeSpan.TicksPerSecond * _timestep)));
                    oldIsAtTimestep = _CalculateHotstartTimestepIndex(inputTimeAxis.StartDateTime, preDatetimeHotstartOld, inputTimeAxis.TimeStep, out oldHotstartTimestepIndex);
                }
                DateTime preDatetimeOld = dateTimes[oldHotstartTimestepIndex];
                DateTime nextDatetimeOld = preDatetimeOld;
                if (oldHotstartTimestepIndex != (dateTimes.Length - 1) && !oldIsAtTimestep)
                {
                    nextDatetimeOld = dateTimes[oldHotstartTimestepIndex + 1];
                }
                var oldPfluxData = outputFullfile.CreateEmptyItemData(6) as IDfsItemData2D<float>;
                _FillData(oldPfluxData, eumItem.eumIFlowFlux, preDatetimeHotstartOld, spatialAxis.XCount, spatialAxis.YCount,
                    originDfs2, oldIsAtTimestep, oldHotstartTimestepIndex, itemNumPflux, preDatetimeOld, nextDatetimeOld);

                var oldQfluxData = outputFullfile.CreateEmptyItemData(7) as IDfsItemData2D<float>;
                _FillData(oldQfluxData, eumItem.eumIFlowFlux, preDatetimeHotstartOld, spatialAxis.XCount, spatialAxis.YCount,
                    originDfs2, oldIsAtTimestep, oldHotstartTimestepIndex, itemNumQflux, preDatetimeOld, nextDatetimeOld);

                #endregion

                #endregion

                #region Fill Drying and Flooding
                // Both flux grids must already be filled, because the misc item extrapolates edge
                // fluxes from them.
                _FillMiscData(miscData, bathData, pFluxData, qFluxData, _dryingValue, _floodingValue, enclosingArea,
                    _enableDrying, jOrigin, kOrigin, spatialAxis, originDfs2.FileInfo.DeleteValueFloat, landValue);
                #endregion

                #region Write Output
                // The misc item is written without unit conversion. Every other item is converted
                // back to user units in place just before it is written at timestep 0.
                outputFullfile.WriteItemTimeStep(1, 0, 0, miscData.Data);
                _ConvertToUserUnit(eumItem.eumIBathymetry, bathData.Data, orginDeleteValue);
                outputFullfile.WriteItemTimeStep(2, 0, 0, bathData.Data);
                _ConvertToUserUnit(eumItem.eumISurfaceElevation, surEtaData.Data, orginDeleteValue);
                outputFullfile.WriteItemTimeStep(3, 0, 0, surEtaData.Data);
                _ConvertToUserUnit(eumItem.eumIFlowFlux, pFluxData.Data, orginDeleteValue);
                outputFullfile.WriteItemTimeStep(4, 0, 0, pFluxData.Data);
                _ConvertToUserUnit(eumItem.eumIFlowFlux, qFluxData.Data, orginDeleteValue);
                outputFullfile.WriteItemTimeStep(5, 0, 0, qFluxData.Data);
                _ConvertToUserUnit(eumItem.eumIFlowFlux, oldPfluxData.Data, orginDeleteValue);
                outputFullfile.WriteItemTimeStep(6, 0, 0, oldPfluxData.Data);
                _ConvertToUserUnit(eumItem.eumIFlowFlux, oldQfluxData.Data, orginDeleteValue);
                outputFullfile.WriteItemTimeStep(7, 0, 0, oldQfluxData.Data);
                if (_enableDrying)
                {
                    // Item 8 exists only when drying is enabled, so it is created and written only
                    // in that case.
                    var minDepthData = outputFullfile.CreateEmptyItemData(8) as IDfsItemData2D<float>;
                    for (int i = 0; i < spatialAxis.XCount; i++)
                    {
                        for (int j = 0; j < spatialAxis.YCount; j++)
                        {
                            minDepthData[i, j] = _epsFlooding;
                        }
                    }
                    _ConvertToUserUnit(eumItem.eumIWaterDepth, minDepthData.Data, orginDeleteValue);
                    outputFullfile.WriteItemTimeStep(8, 0, 0, minDepthData.Data);
                }
                #endregion
                // Closed here on success. The using declarations close them on early returns and
                // exceptions too.
                originDfs2.Close();
                outputFullfile.Close();
                success = true;
            }
            catch (Exception ex)
            {
                // Only the message is kept. The using declarations still close both files.
                _msgLog.Add(ex.Message);
            }

            return success;
        }

        private void _FillMiscData(IDfsItemData2D<float> itemData, IDfsItemData2D<float> bathData,
            IDfsItemData2D<float> pFluxData, IDfsItemData2D<float> qFluxData, float dryingValue, float floodingValue,
            int enclosingArea, bool enableDrying, Int32 jOrigin, Int32 kOrigin, IDfsAxisEqD2 axis, float sourceDeleteValue, float landValue)
        {
            // The misc grid packs a flat array of length 7 + XCount + YCount into cells in the
            // order i + j*XCount. Example: a 10x5 grid gives 22 values, and the other 28 cells get
            // the delete value.
            int U = axis.XCount - 1;
            int V = axis.YCount - 1;
            int N = 7 + U + 1 + V + 1;
            float[] datas = new float[N];
            for (int i = 0; i < N; i++)
            {
                datas[i] = 0;
            }
            // Slots 0 to 6 hold a constant 1, the drying value, the flooding value, the drying
            // flag (1 or 0), the enclosing area, J origin and K origin.
            datas[0] = 1;
            datas[1] = dryingValue;
            datas[2] = floodingValue;
            datas[3] = (enableDrying) ? 1 : 0;
            datas[4] = enclosingArea;
            datas[5] = jOrigin;
            datas[6] = kOrigin;

            // For each column along the j = 0 edge, Q-flux is extrapolated linearly past the edge
            // as 2*q[i,0] - q[i,1]. Example: 5 and 3 give 7. Land cells get 0. YCount must be at
            // least 2.
            for (int i = 0; i < U + 1; i++)
            {
                if (bathData[i, 0] >= landValue)
                {
                    datas[7 + i] = 0;
                    continue;
                }
                datas[7 + i] = 2 * qFluxData[i, 0] - qFluxData[i, 1];
            }
            // The same is done down the i = 0 edge with P-flux, as 2*p[0,j] - p[1,j], stored after
            // the XCount column values. XCount must be at least 2.
            for (int j = 0; j < V + 1; j++)
            {
                if (bathData[0, j] >= landValue)
                {
                    datas[7 + U + 1 + j] = 0;
                    continue;
                }
                datas[7 + U + 1 + j] = 2 * pFluxData[0, j] - pFluxData[1, j];
            }
            for (int i = 0; i < axis.XCount; i++)
            {
                for (int j = 0; j < axis.YCount; j++)
                {
                    // The bound equals N, so any cell whose flat index lies past the packed array
                    // gets the source delete value.
                    if (i + j * (U + 1) < 7 + U + 1 + V + 1)
                    {
                        itemData[i, j] = datas[i + j * (U + 1)];
                    }
                    else
                    {
                        itemData[i, j] = sourceDeleteValue;
                    }
                }
            }
        }

        /// <summary>
        /// Fills itemData either by copying the source step at the index or by blending that step
        /// with the next. Both reads are first converted to unit sequence 1 of itemKey.
        /// </summary>
        private void _FillData(IDfsItemData2D<float> itemData, eumItem itemKey, DateTime hotstartDatetime, int x,
            int y, IDfs2File sourceFile, bool isAtTimestep, int indexOfHotstartTime, int itemNumber, DateTime preDatetime, DateTime nextDatetime)
        {
            if (isAtTimestep)
            {
                IDfsItemData2D<float> itemDataOriginDfs2 = sourceFile.ReadItemTimeStep(itemNumber, indexOfHotstartTime) as IDfsItemData2D<float>;
                // An undefined itemKey skips conversion, and the file's raw units are copied.
                if (itemKey != eumItem.eumIItemUndefined)
                {
                    _ConvertDataFromFileUnitToSI(sourceFile, itemNumber, itemKey, itemDataOriginDfs2.Data, sourceFile.FileInfo.DeleteValueFloat);
                }
                for (int i = 0; i < x; i++)
                {
                    for (int j = 0; j < y; j++)
                    {
                        itemData[i, j] = itemDataOriginDfs2[i, j];
                    }
                }
            }
            else //Interplate
            {
                // Reading index + 1 relies on the coverage check in _BuildHotstartFile, which
                // keeps an off-step hotstart time before the last step.
                IDfsItemData2D<float> preItemDataOriginDfs2 = sourceFile.ReadItemTimeStep(itemNumber, indexOfHotstartTime) as IDfsItemData2D<float>;
                IDfsItemData2D<float> nextItemDataOriginDfs2 = sourceFile.ReadItemTimeStep(itemNumber, indexOfHotstartTime + 1) as IDfsItemData2D<float>;
                if (itemKey != eumItem.eumIItemUndefined)
                {
                    _ConvertDataFromFileUnitToSI(sourceFile, itemNumber, itemKey, preItemDataOriginDfs2.Data,
                           sourceFile.FileInfo.DeleteValueFloat);
                    _ConvertDataFromFileUnitToSI(sourceFile, itemNumber, itemKey, nextItemDataOriginDfs2.Data,
                        sourceFile.FileInfo.DeleteValueFloat);
                }
                for (int i = 0; i < x; i++)
                {
                    for (int j = 0; j < y; j++)
                    {
                        // Linear in time per cell. Example: values 1 and 3 at steps 3600 s apart,
                        // sampled 900 s after the first, give 1 + 900*2/3600 = 1.5.
                        itemData[i, j] = (float)_Interplate(DfsSimpleType.Float, preDatetime,
                            nextDatetime, preItemDataOriginDfs2[i, j], nextItemDataOriginDfs2[i, j],
                            hotstartDatetime, false);
                    }
                }
            }
        }

        #region Out logic value

        /// <summary>
        /// The index is truncated toward zero. The result is true only when index * step equals the
        /// elapsed seconds exactly as doubles.
        /// </summary>
        private bool _CalculateHotstartTimestepIndex(DateTime startTime, DateTime hotstartTime, double sourceTimestep, out int index)
        {
            bool atTimestep = false;
            index = (int)((hotstartTime - startTime).TotalSeconds / sourceTimestep);
            if (index * sourceTimestep == (hotstartTime - startTime).TotalSeconds)
            {
                atTimestep = true;
            }
            return atTimestep;
        }

        /// <summary>
        /// Returns val1 when atTimestep is true. Otherwise it returns val1 plus the elapsed
        /// fraction of (val2 - val1), computed in the given simple type. The result is null for a
        /// type not listed.
        /// </summary>
        private object _Interplate(DfsSimpleType DfsType, DateTime dt1, DateTime dt2, object val1, object val2, DateTime dtInter, bool atTimestep)
        {
            object valInter = null;
            if (atTimestep)
            {
                valInter = val1;
            }
            else
            {
                switch (DfsType)
                {
                    case DfsSimpleType.Byte:
                        valInter = (byte)((dtInter - dt1).TotalSeconds * ((byte)val2 - (byte)val1) / (dt2 - dt1).TotalSeconds) + (byte)val1;
                        break;
                    case DfsSimpleType.Double:
                        valInter = (dtInter - dt1).TotalSeconds * ((double)val2 - (double)val1) / (dt2 - dt1).TotalSeconds + (double)val1;
                        break;
                    case DfsSimpleType.Float:
                        valInter = (float)((dtInter - dt1).TotalSeconds * ((float)val2 - (float)val1) / (dt2 - dt1).TotalSeconds) + (float)val1;
                        break;
                    case DfsSimpleType.Int:
                        valInter = (int)((dtInter - dt1).TotalSeconds * ((int)val2 - (int)val1) / (dt2 - dt1).TotalSeconds) + (int)val1;
                        break;
                    case DfsSimpleType.Short:
                        valInter = (short)((dtInter - dt1).TotalSeconds * ((short)val2 - (short)val1) / (dt2 - dt1).TotalSeconds) + (short)val1;
                        break;
                    case DfsSimpleType.UInt:
                        valInter = (uint)((dtInter - dt1).TotalSeconds * ((uint)val2 - (uint)val1) / (dt2 - dt1).TotalSeconds) + (uint)val1;
                        break;
                    case DfsSimpleType.UShort:
                        valInter = (ushort)((dtInter - dt1).TotalSeconds * ((ushort)val2 - (ushort)val1) / (dt2 - dt1).TotalSeconds) + (ushort)val1;
                        break;

                }
            }
            return valInter;
        }
        /// <summary>
        /// Returns the number of the first item whose type matches and whose name contains
        /// itemName, ignoring case, or 0 when none matches.
        /// </summary>
        private int _ReadDynamicItemNumberByNameAndEumType(IDfs2File file, string itemName, eumItem itemType)
        {
            int itemNumber = 0;
            foreach (var item in file.ItemInfo)
            {
                if (item.Quantity.Item == itemType && item.Name.ToLower().Contains(itemName.ToLower()))
                {
                    itemNumber = item.ItemNumber;
                    break;
                }
            }
            return itemNumber;
        }
        #endregion

        #endregion

        #endregion
    }
}
