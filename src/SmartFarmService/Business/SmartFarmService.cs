/*
 * Labels incoming indicator readings against per-device threshold settings before storing them
 * through the inherited indicator service. The constructor builds a time-zone converter from
 * configuration, which stamps the creation and modification dates. For a single indicator with an
 * application id, the matching device supplies the module name and the threshold configs that set
 * each metadata value's status text. The indicator is then given the publish action and passed to
 * the base create, while the batch create and filter overloads forward unchanged.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.IndicatorService.Business.Configs;
using GALREVAN.IndicatorService.Business.Models;
using GALREVAN.IndicatorService.Entities;
using GALREVAN.Mussurana.Business;
using GALREVAN.Mussurana.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SmartFarmService.Business
{
    public class SmartFarmService : global::GALREVAN.IndicatorService.Business.IndicatorService
    {
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly IDeviceService _deviceService;
        public SmartFarmService(IndicatorDbSettings indicatorDbSettings, IConfiguration configuration, IDeviceService deviceService)
            : base(indicatorDbSettings)
        {
            _deviceService = deviceService;
            // Reads the id from the TimeZoneId configuration key; a missing or unknown id makes
            // FindSystemTimeZoneById throw, so construction fails.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZone);
        }


        public override async Task<Guid> CreateAsync(IndicatorEntity indicator, Guid? applicationId = null)
        {

            if (applicationId.HasValue)
            {
                // The indicator's ObjectId serves as the device serial within the given
                // application; with no matching device the indicator is stored without a module
                // name or status labels.
                var device = await _deviceService.GetBySerialAsync(applicationId.Value, indicator.ObjectId);
                if (device != null)
                {
                    indicator.ModuleName = device.SiteName;
                    if (indicator.MetadataValues.Any())
                    {
                        foreach (var indicatorValue in indicator.MetadataValues)
                        {
                            // Each value starts as Normal and keeps it when no threshold config
                            // matches its FieldName or the reading lies inside every bound; only
                            // the first config with that symbol is used.
                            indicatorValue.FieldValueTexts = ThresholdStatus.Normal.ToString();
                            var thresholdConfig = device.ThresholdConfigObjs.FirstOrDefault(w=> w.ParameterSymbol == indicatorValue.FieldName);
                            if(thresholdConfig != null)
                            {
                                // FieldValues must parse as a decimal; non-numeric text makes
                                // decimal.Parse throw and aborts the whole create.
                                decimal value = decimal.Parse(indicatorValue.FieldValues);
                                // Checks run as hard minimum, warning minimum, hard maximum, then
                                // warning maximum, and the first hit wins through continue; with
                                // Min 0, ThresholdMin 10, ThresholdMax 30 and Max 40, a reading of
                                // -1 gives BelowMinimum, 5 gives WarningBelowMin, 45 gives Maximum
                                // and 35 gives WarningOverMax.
                                if (thresholdConfig.Min.HasValue)
                                    if (value < thresholdConfig.Min.Value)
                                    {
                                        indicatorValue.FieldValueTexts = ThresholdStatus.BelowMinimum.ToString();
                                        continue;
                                    }
                                if (value < thresholdConfig.ThresholdMin)
                                {
                                    indicatorValue.FieldValueTexts = ThresholdStatus.WarningBelowMin.ToString();
                                    continue;
                                }
                                if (thresholdConfig.Max.HasValue)
                                    if (value > thresholdConfig.Max.Value)
                                    {
                                        indicatorValue.FieldValueTexts = ThresholdStatus.Maximum.ToString();
                                        continue;
                                    }
                                if (value > thresholdConfig.ThresholdMax)
                                {
                                    indicatorValue.FieldValueTexts = ThresholdStatus.WarningOverMax.ToString();
                                }
                            }
                        }
                    }
                }
            }

            indicator.Action = global::GALREVAN.IndicatorService.Entities.ActionEvent.PublicMesage;
            indicator.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
            indicator.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
            return await base.CreateAsync(indicator, applicationId);
        }

        /// <summary>
        /// Passes the batch straight to the base class, skipping the device lookup and threshold
        /// labelling that the single-item overload does here.
        /// </summary>
        public override async Task<IList<Guid>> CreateAsync(IList<IndicatorEntity> indicators, Guid? applicationId = null)
        {
            return await base.CreateAsync(indicators, applicationId);
        }

        public override async Task<Pagination<IndicatorEntity>> FilterIndicators(IndicatorQueryModel queryModel)
        {
            return await base.FilterIndicators(queryModel);
        }
    }
}
