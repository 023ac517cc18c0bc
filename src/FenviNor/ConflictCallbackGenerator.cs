/*
 * Supplies, per parameter id, predicates that report whether a proposed value conflicts with other
 * current values. GetConflictCallback picks the check by id and wraps it in ConflictCallbacks,
 * filling either the integer slot or the double slot and leaving the other null. Each check reads
 * the related values from the shared IDynamicVariables at the moment it is called, so its answer
 * follows later changes to those values. Ids without a check return null rather than an empty
 * ConflictCallbacks.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using System;

namespace FenviNor
{
    /// <summary>
    /// Holds at most one predicate per numeric type; GetConflictCallback always leaves one of the
    /// two null, and each predicate returns true for a conflicting value.
    /// </summary>
    public class ConflictCallbacks
    {
        public ConflictCallbacks(
            Func<int, bool> integer_has_conflict_,
            Func<double, bool> double_has_conflict_)
        {
            integer_has_conflict = integer_has_conflict_;
            double_has_conflict = double_has_conflict_;
        }

        public Func<int, bool> integer_has_conflict { get; }
        public Func<double, bool> double_has_conflict { get; }
    }

    public class ConflictCallbackGenerator
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private IDynamicVariables p;
        private readonly CommonParameterInfoParser ovr_parser_;
        private readonly InternalThermalProtectionConfig internalThermalProtectionConfig;

        public ConflictCallbackGenerator(
            IDynamicVariables parameterValues, 
            CommonParameterInfoParser ovr_parser,
            InternalThermalProtectionConfig config)
        {
            p = parameterValues;
            ovr_parser_ = ovr_parser;
            internalThermalProtectionConfig = config;
        }

        /// <summary>
        /// These are the levels that must stay within minLevel and maxLevel; both the min and the
        /// max checks walk this list in this order.
        /// </summary>
        private string[] minMaxConflictingIdsToCheck = { "powerOnLevel", "systemFailureLevel" };

        public ConflictCallbacks GetConflictCallback(string parameter_id)
        {
            switch (parameter_id) {
                case "maxLevel":
                    // A new maximum is checked against the levels that must not exceed it.
                    return new ConflictCallbacks(isConflictingMaxLevel, null);

                case "minLevel":
                    return new ConflictCallbacks(isConflictingMinLevel, null);

                case "systemFailureLevel":
                case "powerOnLevel":
                    return new ConflictCallbacks(isDaliLevelInvalid, null);

                case "internal_thermal_prot_derating_temp":
                    // Only checked when a config is given and it asks for the 5 degree gap;
                    // otherwise the break leads to a null return.
                    if (internalThermalProtectionConfig?.EnforceDeratingTempShutdownTemp5degreeDiff ?? false) {
                        return new ConflictCallbacks(isDeratingTempWithin5Degrees, null);

                    }
                    break;
                case "_dependent_multich_totalCurrent":
                    // This id uses the double slot, while the dual driving current id below uses
                    // the int slot and converts to double before the same comparison.
                    return new ConflictCallbacks(null, (double v) => { return isTotalCurrentOutsideMinMax(v, "_multich_total_current_max"); });

                case "_vis_DualDrivingCurrent_2_total_current":
                    return new ConflictCallbacks((int v) => { return isTotalCurrentOutsideMinMax(v, "_DualDrivingCurrent_2_total_current_max"); }, null);

                case "_dependent_multich_totalPower":
                    return new ConflictCallbacks(
                        null,
                        (v) => { return isMultiChTotalPowerInvalid(v, "_multich_total_power_max"); }
                    );
                case "_vis_DualDrivingCurrent_2_totalPower":
                    return new ConflictCallbacks(
                        null,
                        (v) => { return isMultiChTotalPowerInvalid(v, "_DualDrivingCurrent_2_total_power_max"); }
                    );
                case "_vis_dual_drivingcurrent_ch0voltage":
                case "_vis_dual_drivingcurrent_ch1voltage":
                case "_vis_DualDrivingCurrent_2_ch0voltage":
                case "_vis_DualDrivingCurrent_2_ch1voltage":
                    return new ConflictCallbacks(
                        null,
                        (v) => { return isMultiChVoltageInvalid(v); }
                    );

            }
            return null;
        }

        private bool isMultiChVoltageInvalid(double value)
        {
            // Only an exact zero counts as invalid; any nonzero voltage, including a negative one,
            // passes.
            return value.CompareTo(0) == 0;
        }

        private bool isMultiChTotalPowerInvalid(double value, string max_power_id)
        {
            var pMultiChTotalPowerMax = Convert.ToDouble(p.GetValue(max_power_id, true));

            // Only an upper bound is checked, so a total power equal to the maximum is allowed.
            return value > pMultiChTotalPowerMax;
        }


        private bool isTotalCurrentOutsideMinMax(double value, string total_max_current_id)
        {
            var pMinLev = Convert.ToUInt32(p.GetValue("_currentMin", true));
            var pMultiChTotalCurrentMax = Convert.ToUInt32(p.GetValue(total_max_current_id, true));

            // Example: with _currentMin 100 and a maximum of 1500, the values 1600 and 90
            // conflict, while 100 and 1500 do not.
            if (value > pMultiChTotalCurrentMax || value < pMinLev) {
                return true;
            }

            return false;
        }
        private bool isTotalCurrentOutsideMinMax(int value, string total_max_current_id)
        {
            return isTotalCurrentOutsideMinMax(Convert.ToDouble(value), total_max_current_id);
        }

        private bool isDaliLevelInvalid(int value)
        {
            // Zero is always accepted for these levels, before minLevel and maxLevel are read.
            if (value == 0) {
                return false;
            }

            return isLevelOutsideDaliSoftMinMax(value);
        }

        private bool isLevelOutsideDaliSoftMinMax(int value)
        {
            var pMaxLev = Convert.ToUInt32(p.GetValue("maxLevel", true));
            var pMinLev = Convert.ToUInt32(p.GetValue("minLevel", true));

            // Example: minLevel 85 and maxLevel 254 make 80 and 255 invalid, and 85 and 254 valid.
            if (value > pMaxLev || value < pMinLev) {
                return true;
            }

            return false;
        }

        private bool isConflictingMinLevel(int newMinLevel)
        {
            foreach (var valueId in minMaxConflictingIdsToCheck) {
                var valueObject = p.GetValueNoThrow(valueId, true);
                // A missing value is logged and skipped, so it can never cause a conflict.
                if (valueObject == null) {
                    logger.Debug("Failed to query parser value {} in NumericControlModel", valueId);
                    continue;
                }
                uint value = Convert.ToUInt32(valueObject);
                // Zero means disabled => skip
                if (value == 0) {
                    continue;
                }
                // Example: a powerOnLevel of 100 with a new minLevel of 120 is a conflict; a
                // powerOnLevel of 0 was already skipped above.
                if (value < newMinLevel) {
                    return true;
                }
            }
            // No conflicts found
            return false;
        }

        private bool isConflictingMaxLevel(int newMaxLevel)
        {
            foreach (var valueId in minMaxConflictingIdsToCheck) {
                var valueObject = p.GetValueNoThrow(valueId, true);
                if (valueObject == null) {
                    logger.Debug("Failed to query parser value for id {} in NumericControlModel", valueId);
                    continue;
                }
                var value = Convert.ToUInt32(valueObject);
                // Zero means disabled => skip
                if (value == 0) {
                    continue;
                }

                // This is null when the id has no override; the comparison below is then false and
                // the normal check runs.
                var ovr_val = ovr_parser_.GetOverrideValue(valueId);
                // An override match skips only this id; the other id is still examined.
                if (ovr_val == value) {


                    // Whilst being too high, this is the current override setting and MaxLevel must
                    // be able to match this demand as it might have been set in a XL record;
                    // otherwise we create a deadlock with this check.
                    continue;
                }

                // Example: a systemFailureLevel of 200 with a new maxLevel of 180 conflicts,
                // unless 200 is also that id's override value.
                if (value > newMaxLevel) {
                    return true;
                }
            }
            // No conflicts found
            return false;
        }

        private bool isDeratingTempWithin5Degrees(int value)
        {

            var shutdown_temp = Convert.ToUInt32(p.GetValue("internal_thermal_prot_shutdown_temp", true));

            // Example: a shutdown temperature of 110 makes 105 and above a conflict, while 104 is
            // acceptable.
            if (value >= (shutdown_temp - 5)) {
                return true;
            }

            return false;
        }

    }
}
