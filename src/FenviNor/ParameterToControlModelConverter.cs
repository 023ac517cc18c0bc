/*
 * Turns a feature group's parameter descriptions into UI control models bound to one instance
 * config. Convert walks the parameters once, picking integer, checkbox, double or dropdown models
 * by the type string, and collects table_integer parameters by table id. A second pass then builds
 * one shared table model per table of 4 or 8 cells. Every model reports edits through the
 * parameterUpdated callback along with the parameter id. Numeric and table entries also carry a
 * ParameterClamperInfo so their limits can be rebuilt later from the clamper creator. Enabled
 * state comes from a hierarchy computed up front from checkbox states.
 */
using driver_config_common;
using driver_config_common.src;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;
using PELTATIA;
using FenviNor.ParsedData;
using FenviNor.UIConverters;
using FenviNor.ViewModels.Controls;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenviNor
{
    public class ParameterToControlModelConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Config of the single instance whose values fill the controls; it is also handed to every
        /// parser and creator built in Convert.
        /// </summary>
        private readonly IInstanceConfig config;
        private readonly ParameterTypeToControlModelConversions conv_ = new ParameterTypeToControlModelConversions();

        public ParameterToControlModelConverter(IInstanceConfig config_)
        {
            config = config_;
        }

        /// <summary>
        /// Returns one tuple per parameter id: the id, its control model, its clamp info (null for
        /// checkboxes and dropdowns) and its index within a table (0 for non-table controls). Cells
        /// of one table share a model, so several tuples can hold the same model. An unknown type
        /// throws ArgumentException. A table with a cell count other than 4 or 8 is logged and left
        /// out of the result.
        /// </summary>
        public List<(string, IControlModel, ParameterClamperInfo, uint)> Convert(driver_config_common.src.Driver.InternalThermalProtectionConfig internalThermalProtectionConfig, IEnumerable<Parameter> parameters, Action<IControlModel, string, object> parameterUpdated, ClamperCreator clamperCreator, DoubleParameterConverterFactory doubleParameterConverterFactory)
        {
            // The parser, checkbox calculator and conflict generator are built once per call and
            // shared by all parameters, so overrides, defaults and checkbox states all come from
            // the same config.
            var commonParameterParser = new CommonParameterInfoParser(parameters, config);
            var checkboxStateCalculator = new CheckboxControlModelCreator.IsCheckedCalculator(config, commonParameterParser);
            var conflictCallbackGenerator = new ConflictCallbackGenerator(config, commonParameterParser, internalThermalProtectionConfig);

            List<(string, IControlModel, ParameterClamperInfo, uint)> control_models = new List<(string, IControlModel, ParameterClamperInfo, uint)>();

            //Use helper class that handles dependency resolution
            ParameterEnabledHierarchyParser hierarchy_parser = new ParameterEnabledHierarchyParser();
            // The hierarchy maps each parameter to its enabled state; the scalar controls below
            // take it negated (as disabled), the switch table as it is.
            var hierarchy = hierarchy_parser.ParseHierarchy(parameters, (parameter) =>
            {
                return checkboxStateCalculator.GetCheckboxState(parameter);
            });

            // Table cells are only collected here, because one table control needs all of its
            // cells before it can be built.
            Dictionary<string, List<Parameter>> tableParameters = new Dictionary<string, List<Parameter>>();

            //Create models for parameters we support
            foreach (var parameter in parameters)
            {
                // Fetched for every parameter, but only the integer and double branches pass it
                // on.
                var callback = conflictCallbackGenerator.GetConflictCallback(parameter.Id);

                // Only the integer and double branches use this clamper; tables build their own
                // from their first cell in the second pass.
                UIValueClamper clamper = clamperCreator.CreateClamper(parameter);

                if (conv_.CanConvertToIntegerControlModel(parameter.Type))
                {
                    var control = CreateBaseControl(parameter);

                    var integerCreator = new IntegerControlModelCreator(config);
                    // Note the negation: a false hierarchy entry disables this control.
                    bool controlDisabled = !hierarchy[parameter];
                    var overrideValue = commonParameterParser.GetOverrideValue(parameter.Id);
                    var defaultValue = commonParameterParser.GetDefaultValue(parameter.Id);
                    var cacheValueParser = new CacheValueParser(config);
                    var controlModel = integerCreator.Create(overrideValue, cacheValueParser, clamper, control, parameter, callback, controlDisabled, (cm, obj) =>
                    {
                        parameterUpdated(cm, parameter.Id, obj);
                    });
                    // The clamper is stored as a factory so it can be rebuilt later, and the ids
                    // named by MinId and MaxId are listed as the parameters it depends on.
                    ParameterClamperInfo clamperInfo = new ParameterClamperInfo(() => clamperCreator.CreateClamper(parameter), GetDependentClampIds(parameter), overrideValue);
                    // Non-table entries always use table index 0.
                    control_models.Add((parameter.Id, controlModel, clamperInfo, 0));
                }
                else if (conv_.CanConvertToBooleanControlModel(parameter.Type))
                {
                    var control = CreateBaseControl(parameter);

                    bool controlDisabled = !hierarchy[parameter];
                    var checkboxCreator = new CheckboxControlModelCreator(config, checkboxStateCalculator);
                    var overrideValue = commonParameterParser.GetOverrideValue(parameter.Id);
                    var defaultBool = commonParameterParser.GetDefaultValue(parameter.Id);
                    var cacheValueParser = new CacheValueParser(config);
                    var controlModel = checkboxCreator.Create(overrideValue, defaultBool, cacheValueParser, control, parameter, controlDisabled, (cm, obj) =>
                    {
                        parameterUpdated(cm, parameter.Id, obj);
                    });
                    control_models.Add((parameter.Id, controlModel, null, 0));
                }
                else if (conv_.CanConvertToDoubleControlModel(parameter.Type))
                {
                    var control = CreateBaseControl(parameter);
                    var doubleControlModelCreator = new DoubleControlModelCreator(config);
                    bool controlDisabled = !hierarchy[parameter];
                    var cacheValueParser = new CacheValueParser(config);
                    // The factory returns a pair whose items are passed to the creator as Item2
                    // and then Item1. A missing AllowZero counts as false.
                    var typeConverter = doubleParameterConverterFactory.BuildDoubleParameterConverter(parameter.Converter, parameter.AllowZero ?? false);
                    var overrideValue = commonParameterParser.GetOverrideValue(parameter.Id);
                    var defaultDouble = commonParameterParser.GetDefaultValue(parameter.Id);
                    var controlModel = doubleControlModelCreator.Create(overrideValue, defaultDouble, cacheValueParser, clamper, control, parameter, typeConverter.Item2, typeConverter.Item1, callback, controlDisabled, (cm, obj) =>
                    {
                        parameterUpdated(cm, parameter.Id, obj);
                    });
                    ParameterClamperInfo clamperInfo = new ParameterClamperInfo(() => clamperCreator.CreateClamper(parameter), GetDependentClampIds(parameter), commonParameterParser.GetOverrideValue(parameter.Id));
                    control_models.Add((parameter.Id, controlModel, clamperInfo, 0));
                }
                else if (conv_.CanConvertToDropdownControlModel(parameter.Type))
                {
                    var tooltip = ReflectTooltip(parameter);
                    // Dropdown option values are compared as longs, so the stored config value is
                    // converted to long first.
                    long current_value = System.Convert.ToInt64(config.GetValue(parameter.Id));

                    // The option whose Value equals the config value is preselected, or the
                    // default when no option matches. Grid positions are scaled by 24, as in
                    // CreateBaseControl.
                    var drop_down = new DropdownParameterViewModel(parameter.Label, tooltip, (int)parameter.Position[0] * 24, (int)parameter.Position[1] * 24, parameter.DropdownOptions,
                        parameter.DropdownOptions.Where(a => a.Value == current_value).FirstOrDefault(),
                        (control, opt) =>
                    {
                        // Only the chosen option's Value is reported, not the option itself.
                        parameterUpdated.Invoke(control, parameter.Id, opt.Value);
                    });
                    control_models.Add((parameter.Id, drop_down, null, 0));
                }
                else if (conv_.CanConvertToTableIntegerControlViewModel(parameter.Type))
                {
                    //These need to be handled separately

                    TableParameterSettings table_settings = parameter.TableParameterSettings;
                    if (tableParameters.ContainsKey(table_settings.TableId) == false)
                        tableParameters.Add(parameter.TableParameterSettings.TableId, new List<Parameter>());

                    tableParameters[table_settings.TableId].Add(parameter);
                }
                else
                {
                    throw new ArgumentException("Parameter type '" + parameter.Type + "' not valid");
                }
            }

            //Process collected table parameters
            foreach (var item in tableParameters)
            {
                logger.Debug("Processing table parameters for table Id " + item.Key);
                List<Parameter> table_params = item.Value;

                // Only 4-cell (dual dipswitch) and 8-cell (triple dipswitch) tables are built.
                // Other sizes are logged and skipped, so their parameters get no control model at
                // all.
                if (table_params.Count != 4 && table_params.Count != 8)
                {
                    logger.Error(string.Format("Invalid number of table parameters {0}", table_params.Count));
                    continue;
                }

                Comparison<Parameter> parameterComparison = (p1, p2) =>
                {
                    return p1.TableParameterSettings.InTableIndex.CompareTo(p2.TableParameterSettings.InTableIndex);
                };
                // Sorting by InTableIndex makes each list position equal the cell index, which the
                // bit split below relies on. It also makes table_params[0] the lowest-index cell,
                // which supplies the label, tooltip, position, clamper and enabled state for the
                // whole table.
                table_params.Sort(parameterComparison);

                var tooltip = ReflectTooltip(table_params[0]);
                var clamper = clamperCreator.CreateClamper(table_params[0]);
                // Unlike the scalar controls, the table takes the hierarchy value as enabled, not
                // negated.
                bool controlEnabled = hierarchy[table_params[0]];
                TableIntegerParameterViewControlModel tableModel = new TableIntegerParameterViewControlModel(table_params[0].Label, tooltip, (int)table_params[0].Position[0] * 24,
                    (int)table_params[0].Position[1] * 24, controlEnabled);

                List<IProgrammableDipswitchEntry> dipswitchItems = new List<IProgrammableDipswitchEntry>();

                for (uint i = 0; i < table_params.Count; i++)
                {
                    // The list position is split into bits: bit 0 gives the index, bit 1 the row
                    // and bit 2 the column. For example, i = 6 (binary 110) gives column 1, row 1
                    // and index 0. In a 4-cell table the column is always 0.
                    uint column = (i >> 2);
                    uint row = ((i & 3) >> 1);
                    uint index = ((i & 1));
                    // A for-loop variable is one variable shared by all iterations, so lambdas
                    // that captured i directly would all see its final value.
                    uint index_copy = i; //Need to copy for callback

                    switch (table_params.Count)
                    {
                        case 4:
                            // All cells share the table's clamper, and each callback reports the
                            // shared table model together with its own cell's parameter id.
                            dipswitchItems.Add(new DualDipswitchCurrentTableEntry(index, row, System.Convert.ToInt64(config.GetValue(table_params[(int)i].Id)), clamper, (val) => parameterUpdated.Invoke(
                                tableModel, table_params[(int)index_copy].Id, val)));
                            break;
                        case 8:
                            dipswitchItems.Add(new TripleDipswitchCurrentTableEntry(index, row, column, System.Convert.ToInt64(config.GetValue(table_params[(int)i].Id)), clamper, (val) => parameterUpdated.Invoke(
                                tableModel, table_params[(int)index_copy].Id, val)));
                            break;
                        default:
                            // Not reached, because the count check above lets only 4 and 8
                            // through.
                            throw new ArgumentOutOfRangeException("table_params.Count");
                    }


                }

                // Cast converts each entry to the type the view model expects and throws if an
                // entry does not fit that type.
                if (table_params.Count == 4)
                    tableModel.DipSwCurrentTableViewModel = new DualDipSwCurrentViewModel(dipswitchItems.Cast<IDualDipswitchCurrentTableEntry>().ToList());
                else
                    tableModel.DipSwCurrentTableViewModel = new TripleDipSwCurrentViewModel(dipswitchItems.Cast<TripleDipswitchCurrentTableEntry>().ToList());

                // One clamp info, taken from the first cell's limits and with no override value,
                // serves every cell of the table.
                var clamperInfo = new ParameterClamperInfo(() => clamperCreator.CreateClamper(table_params[0]), GetDependentClampIds(table_params[0]), null);

                // Each cell gets its own tuple pointing at the same table model, told apart by its
                // InTableIndex.
                foreach (var table_param in table_params)
                {
                    control_models.Add((table_param.Id, tableModel, clamperInfo, table_param.TableParameterSettings.InTableIndex));
                }
            }

            return control_models;
        }

        /// <summary>
        /// Collects the ids named as the parameter's dynamic minimum and maximum bounds and skips
        /// null ones. Returns an empty list when neither is set.
        /// </summary>
        private List<string> GetDependentClampIds(Parameter parameter)
        {
            List<string> dependency_Ids = new List<string>();
            if (parameter.MinId != null)
                dependency_Ids.Add(parameter.MinId);
            if (parameter.MaxId != null)
                dependency_Ids.Add(parameter.MaxId);

            return dependency_Ids;
        }

        /// <summary>
        /// Common base for integer, checkbox and double models. Grid coordinates are multiplied by
        /// 24, so a Position of [2, 3] becomes (48, 72).
        /// </summary>
        private static ControlModel CreateBaseControl(Parameter param)
        {
            return new ControlModel(param.Label, ReflectTooltip(param), (int)param.Position[0] * 24, (int)param.Position[1] * 24);
        }

        /// <summary>
        /// Looks up the tooltip key as a field of a new LanguageDefinition through
        /// PropertyReflector. Returns an empty string when the key is null (after logging an error)
        /// or when the lookup raises KeyNotFoundException; other exceptions propagate.
        /// </summary>
        private static string ReflectTooltip(Parameter parameter)
        {
            string tooltip = "";
            try
            {
                if (parameter.Tooltip != null)
                    tooltip = (string)new PropertyReflector().GetField(new LanguageDefinition(), parameter.Tooltip);
                else
                    logger.Error("Tooltip missing for parameter Id " + parameter.Id);
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {

            }

            return tooltip;
        }
    }
}
