/*
 * Static translation service that turns ids for events, responses, drugs, model texts and
 * patients, and the text inside XML, into display text. It looks first in per-session scenario
 * data and then in a chain of compiled resource files. Public entry points pick a resource group
 * by key prefix or by kind, build the lookup key (adding a prefix, an enum type, a manikin name or
 * a "_Short" suffix), and call a private lookup that tries the session language, its parent
 * culture, the UI culture and then the invariant culture. Most results pass through
 * FinalTranslation, which falls back to the key or alias on a miss, records the miss when logging
 * is on, and marks hits under the "zu" pseudo-culture. The manikin name, application resources,
 * the patient switch and the missing-key set are static, so they are shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Xml;
using UnifiedTranslation.Resources;

namespace UnifiedTranslation
{
	/// <summary>
	/// All members are static, so the resource lists and settings below are shared process-wide by
	/// every caller, whatever session object each one passes in.
	/// </summary>
	public class Translator
	{
        /// <summary>
        /// Markers that TranslateResponse_ searches for inside response ids. A key containing
        /// either one is looked up without the marker, and a translated trend word is appended to
        /// the result.
        /// </summary>
        public static readonly string TrendMin = "TrendMin";
        public static readonly string TrendMax = "TrendMax";

        /// <summary>
        /// Key prefixes that route Translate and TranslateEvent_ to the event and drug lookups. The
        /// special-event prefix begins with the event prefix, and the stop-infusion prefix begins
        /// with the drug prefix. Where the handling differs, the code checks the longer prefix
        /// first.
        /// </summary>
        public static readonly string ZalrevelEvent = "Zalrevel.Event.";
        public static readonly string ZalrevelEventSpecial = "Zalrevel.Event.Special.";
        public static readonly string ZalrevelDrug = "Zalrevel.Drug.";
        public static readonly string ZalrevelInfusionStopDrug = "Zalrevel.Drug.Stop.";
        /// <summary>
        /// Name of the manikin in use. When it is non-empty, TranslateManikinDependent and
        /// TranslateResponse first try "&lt;ManikinUsed&gt;_&lt;key&gt;". Because it is a plain
        /// static field, a change applies to all callers at once.
        /// </summary>
        public static string ManikinUsed = "";

        /// <summary>
        /// Resource groups searched by the lookup helpers. Within a list, order is priority because
        /// the first manager that yields a string wins. Here event texts are preferred over
        /// default-action texts, and those over custom-action texts.
        /// </summary>
        static List<ZalrevelResourceManager> eventResources = new List<ZalrevelResourceManager>
        {
            new ZalrevelResourceManager(ZalrevelEventResources.ResourceManager),
            new ZalrevelResourceManager(ZalrevelDefaultAction.ResourceManager),
            new ZalrevelResourceManager(ZalrevelCustomAction.ResourceManager)
        };
        static List<ZalrevelResourceManager> specialEventResources = new List<ZalrevelResourceManager>
        {
            new ZalrevelResourceManager(SpecialEventResources.ResourceManager)
        };
        static List<ZalrevelResourceManager> responseResources = new List<ZalrevelResourceManager>
        {
            new ZalrevelResourceManager(ZalrevelResponses.ResourceManager)
        };
        static List<ZalrevelResourceManager> executerResources = new List<ZalrevelResourceManager>
        {
            new ZalrevelResourceManager(ExecuterResources.ResourceManager)
        };
        static List<ZalrevelResourceManager> drugResources = new List<ZalrevelResourceManager>
        {
            new ZalrevelResourceManager(DrugResources.ResourceManager)
        };
        static List<ZalrevelResourceManager> patientResources = new List<ZalrevelResourceManager>
        {
            new ZalrevelResourceManager(PatientResources.ResourceManager)
        };
        static List<ZalrevelResourceManager> loggingAndPresentationResources = new List<ZalrevelResourceManager>
        {
            new ZalrevelResourceManager(LoggingAndPresentationResources.ResourceManager)
        };
        static List<ZalrevelResourceManager> modelResources = new List<ZalrevelResourceManager>
        {
            new ZalrevelResourceManager(ModelResources.ResourceManager)
        };
        /// <summary>
        /// Starts empty and grows only through AddApplicationResource. TranslateApp finds nothing
        /// until at least one manager has been added, and Translate_ searches this group last,
        /// before patient resources.
        /// </summary>
        static List<ZalrevelResourceManager> applicationResources = new List<ZalrevelResourceManager>();

        /// <summary>
        /// Collecting missing keys is off by default. See EnableLogMissingTranslation and
        /// LogMissingTranslation.
        /// </summary>
        static bool enableLogMissingTranslation = false;
        /// <summary>
        /// Keys that were looked up without success while logging was on. A set, so each key is
        /// kept once however often it misses.
        /// </summary>
        static HashSet<string> missingTranslation = new HashSet<string>();

        /// <summary>
        /// Maps a response id to the kind of value it carries. TranslateResponseValue uses the kind
        /// to choose what to do: pass the value through (Integer, Double), translate it (Bool,
        /// String), look up "Action_&lt;value&gt;", or, for any other kind, use the kind as an enum
        /// prefix. For example, "Zalrevel.Response.Ecg.BasicRhythm" with value "Sinus" is looked up
        /// as "BasicRhythmEnum_Sinus". Ids that are not listed here serve as that prefix
        /// themselves.
        /// </summary>
        static Dictionary<string, string> responseTypes = new Dictionary<string, string>() {
            {"Zalrevel.Response.AGT.inAGT_Percent", "Double"},
            {"Zalrevel.Response.AGT.etAGT_Percent", "Double"},
            {"Zalrevel.Response.AGT.inAGTetAGTTrendMin_Percent", "Double"},
            {"Zalrevel.Response.AGT.inAGTetAGTTrendMax_Percent", "Double"},
            {"Zalrevel.Response.Airway.AirFlowBlocked", "Bool"},
            {"Zalrevel.Response.Airway.LungResistanceRight_Percent", "Integer"},
            {"Zalrevel.Response.Airway.LungResistanceLeft_Percent", "Integer"},
            {"Zalrevel.Response.Airway.LungCompliance_Percent", "Integer"},
            {"Zalrevel.Response.Airway.LungComplianceRight_Percent", "Integer"},
            {"Zalrevel.Response.Airway.LungComplianceLeft_Percent", "Integer"},
            {"Zalrevel.Response.Airway.StomachDistension", "Bool"},
            {"Zalrevel.Response.Airway.StomachDistentionVer2", "StomachDistentionEnum"},
            {"Zalrevel.Response.Airway.StomachDistention.ReleaseAir", "Action"},
            {"Zalrevel.Response.Airway.StomachDistention.Inflate", "Action"},
            {"Zalrevel.Response.Airway.StomachDistention.Enabled", "Bool"},
            {"Zalrevel.Response.Airway.TongueFallback", "Bool"},
            {"Zalrevel.Response.Airway.TongueEdema_Percent", "Integer"},
            {"Zalrevel.Response.Airway.PneumothoraxRight", "Bool"},
            {"Zalrevel.Response.Airway.PneumothoraxLeft", "Bool"},
            {"Zalrevel.Response.Airway.PneumothoraxRightVer2", "PneumothoraxEnum"},
            {"Zalrevel.Response.Airway.PneumothoraxLeftVer2", "PneumothoraxEnum"},
            {"Zalrevel.Response.Airway.Laryngospasm", "Bool"},
            {"Zalrevel.Response.Airway.Laryngospasm_Percent", "Integer"},
            {"Zalrevel.Response.Airway.PharyngealObstruction", "Bool"},
            {"Zalrevel.Response.Airway.DecreasedCervicalMotion", "Bool"},
            {"Zalrevel.Response.Airway.Trismus", "Bool"},
            {"Zalrevel.Response.Airway.FBAO", "Bool"},
            {"Zalrevel.Response.Airway.OpenBreaths.MinNrOKVentsPhase1", "Integer"},
            {"Zalrevel.Response.Airway.OpenBreaths.MinNrOKVentsPhase2", "Integer"},
            {"Zalrevel.Response.Airway.TracheostomaOpening_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.Heart.PresetName", "String"},
            {"Zalrevel.Response.Auscultation.Heart.Whole", "HeartSoundEnum"},
            {"Zalrevel.Response.Auscultation.Heart.WholeVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.Heart.Aortic", "HeartSoundEnum"},
            {"Zalrevel.Response.Auscultation.Heart.AorticVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.Heart.Pulmonary", "HeartSoundEnum"},
            {"Zalrevel.Response.Auscultation.Heart.PulmonaryVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.Heart.Tricuspid", "HeartSoundEnum"},
            {"Zalrevel.Response.Auscultation.Heart.TricuspidVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.Heart.Mitral", "HeartSoundEnum"},
            {"Zalrevel.Response.Auscultation.Heart.MitralVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungLeft.PresetName", "String"},
            {"Zalrevel.Response.Auscultation.LungLeft.Whole", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungLeft.WholeVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungLeft.AnteriorUpper", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungLeft.AnteriorUpperVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungLeft.AnteriorLower", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungLeft.AnteriorLowerVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungLeft.AnteriorWhole", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungLeft.AnteriorWholeVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungLeft.PosteriorUpper", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungLeft.PosteriorUpperVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungLeft.PosteriorLower", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungLeft.PosteriorLowerVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungLeft.PosteriorWhole", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungLeft.PosteriorWholeVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungRight.PresetName", "String"},
            {"Zalrevel.Response.Auscultation.LungRight.Whole", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungRight.WholeVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungRight.AnteriorUpper", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungRight.AnteriorUpperVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungRight.AnteriorMiddle", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungRight.AnteriorMiddleVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungRight.AnteriorLower", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungRight.AnteriorLowerVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungRight.AnteriorWhole", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungRight.AnteriorWholeVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungRight.PosteriorUpper", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungRight.PosteriorUpperVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungRight.PosteriorLower", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungRight.PosteriorLowerVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.LungRight.PosteriorWhole", "LungSoundEnum"},
            {"Zalrevel.Response.Auscultation.LungRight.PosteriorWholeVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.Bowel.PresetName", "String"},
            {"Zalrevel.Response.Auscultation.Bowel.Whole", "BowelSoundEnum"},
            {"Zalrevel.Response.Auscultation.Bowel.WholeVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.Bowel.LeftUpperVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.Bowel.LeftUpper", "BowelSoundEnum"},
            {"Zalrevel.Response.Auscultation.Bowel.LeftLowerVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.Bowel.LeftLower", "BowelSoundEnum"},
            {"Zalrevel.Response.Auscultation.Bowel.RightUpperVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.Bowel.RightUpper", "BowelSoundEnum"},
            {"Zalrevel.Response.Auscultation.Bowel.RightLowerVolume_Percent", "Integer"},
            {"Zalrevel.Response.Auscultation.Bowel.RightLower", "BowelSoundEnum"},
            {"Zalrevel.Response.Bleeding.UpperPortEnabled", "Bool"},
            {"Zalrevel.Response.Bleeding.UpperPortRate_Percent", "Integer"},
            {"Zalrevel.Response.Bleeding.UpperPortIsVenous", "Bool"},
            {"Zalrevel.Response.Bleeding.UpperPortBleedingType", "BleedingTypeEnum"},
            {"Zalrevel.Response.Bleeding.LowerPortEnabled", "Bool"},
            {"Zalrevel.Response.Bleeding.LowerPortRate_Percent", "Integer"},
            {"Zalrevel.Response.Bleeding.LowerPortIsVenous", "Bool"},
            {"Zalrevel.Response.Bleeding.LowerPortBleedingType", "BleedingTypeEnum"},
            {"Zalrevel.Response.BloodPressure.Systolic_mmHg", "Integer"},
            {"Zalrevel.Response.BloodPressure.SystolicTrendMin_mmHg", "Integer"},
            {"Zalrevel.Response.BloodPressure.SystolicTrendMax_mmHg", "Integer"},
            {"Zalrevel.Response.BloodPressure.Diastolic_mmHg", "Integer"},
            {"Zalrevel.Response.BloodPressure.DiastolicTrendMin_mmHg", "Integer"},
            {"Zalrevel.Response.BloodPressure.DiastolicTrendMax_mmHg", "Integer"},
            {"Zalrevel.Response.BloodPressure.MeanArterial_mmHg", "Integer"},
            {"Zalrevel.Response.BloodPressure.KorotkoffVolume", "Integer"},
            {"Zalrevel.Response.BloodPressure.AuscultationGap", "Bool"},
            {"Zalrevel.Response.BloodPressure.FlatLine", "Bool"},
            {"Zalrevel.Response.CardiacOutput.Value_LiterPerMinute", "Double"},
            {"Zalrevel.Response.CardiacOutput.ValueTrendMin_LiterPerMinute", "Double"},
            {"Zalrevel.Response.CardiacOutput.ValueTrendMax_LiterPerMinute", "Double"},
            {"Zalrevel.Response.Convulsions.Type", "ConvulsionTypeEnum"},
            {"Zalrevel.Response.MuscleTone.Type", "MuscleToneTypeEnum"},
            {"Zalrevel.Response.SeizureIntensity_Percent", "Integer"},
            {"Zalrevel.Response.TorsoMotion_Percent", "Integer"},
            {"Zalrevel.Response.HeadSeizure", "Bool"},
            {"Zalrevel.Response.HeadLimp", "Bool"},
            {"Zalrevel.Response.CVP.Value_mmHg", "Double"},
            {"Zalrevel.Response.CVP.ValueTrendMin_mmHg", "Double"},
            {"Zalrevel.Response.CVP.ValueTrendMax_mmHg", "Double"},
            {"Zalrevel.Response.CVP.FlatLine", "Bool"},
            {"Zalrevel.Response.Ecg.BasicRhythm", "BasicRhythmEnum"},
            {"Zalrevel.Response.Ecg.Extrasystole", "ExtraSystoleEnum"},
            {"Zalrevel.Response.Ecg.ExtrasystoleFrequency", "Integer"},
            {"Zalrevel.Response.Ecg.HeartRate_bpm", "Integer"},
            {"Zalrevel.Response.Ecg.HeartRateTrendMin_bpm", "Integer"},
            {"Zalrevel.Response.Ecg.HeartRateTrendMax_bpm", "Integer"},
            {"Zalrevel.Response.Ecg.Severity", "Integer"},
            {"Zalrevel.Response.Ecg.PEA", "Bool"},
            {"Zalrevel.Response.Ecg.MuscularArtefacts", "Bool"},
            {"Zalrevel.Response.Ecg.ElectricalArtefacts", "Bool"},
            {"Zalrevel.Response.Ecg.PacingRate_bpm", "Integer"},
            {"Zalrevel.Response.Ecg.Pulse_bpm", "Integer"},
            {"Zalrevel.Response.etCO2.Value_mmHg", "Double"},
            {"Zalrevel.Response.etCO2.ValueTrendMin_mmHg", "Double"},
            {"Zalrevel.Response.etCO2.ValueTrendMax_mmHg", "Double"},
            {"Zalrevel.Response.etCO2.FlatLine", "Bool"},
            {"Zalrevel.Response.etCO2.ExpirationSlope_Percent", "Integer"},
            {"Zalrevel.Response.etCO2.InspirationSlope_Percent", "Integer"},
            {"Zalrevel.Response.inCO2.Value_mmHg", "Double"},
            {"Zalrevel.Response.Eyes.PupilSizeRight", "EyePupilSizeEnum"},
            {"Zalrevel.Response.Eyes.PupilSizeLeft", "EyePupilSizeEnum"},
            {"Zalrevel.Response.Eyes.EyelidStatus", "EyelidStatusEnum"},
            {"Zalrevel.Response.Eyes.BlinkRate", "EyeBlinkRateEnum"},
            {"Zalrevel.Response.Eyes.LightSensitivity", "EyeLightSensitivityEnum"},
            {"Zalrevel.Response.Fontanelle.IsFull", "Bool"},
            {"Zalrevel.Response.Liver.IsEnlarged", "Bool"},
            {"Zalrevel.Response.CapillaryRefillTime.Enabled", "Bool"},
            {"Zalrevel.Response.CapillaryRefillTime.Sternum_Seconds", "Double"},
            {"Zalrevel.Response.CapillaryRefillTime.LeftHand_Seconds", "Double"},
            {"Zalrevel.Response.ICP_mmHg", "Double"},
            {"Zalrevel.Response.ICPTrendMin_mmHg", "Double"},
            {"Zalrevel.Response.ICPTrendMax_mmHg", "Double"},
            {"Zalrevel.Response.N2O.inN2O_Percent", "Integer"},
            {"Zalrevel.Response.N2O.etN2O_Percent", "Integer"},
            {"Zalrevel.Response.N2O.inN2OetN2OTrendMin_Percent", "Integer"},
            {"Zalrevel.Response.N2O.inN2OetN2OTrendMax_Percent", "Integer"},
            {"Zalrevel.Response.O2.inO2_Percent", "Integer"},
            {"Zalrevel.Response.O2.etO2_Percent", "Integer"},
            {"Zalrevel.Response.O2.inO2etO2TrendMin_Percent", "Integer"},
            {"Zalrevel.Response.O2.inO2etO2TrendMax_Percent", "Integer"},
            {"Zalrevel.Response.Pacing.Enabled", "Bool"},
            {"Zalrevel.Response.Pacing.Threshold_mA", "Integer"},
            {"Zalrevel.Response.PAP.Systolic_mmHg", "Integer"},
            {"Zalrevel.Response.PAP.SystolicTrendMin_mmHg", "Integer"},
            {"Zalrevel.Response.PAP.SystolicTrendMax_mmHg", "Integer"},
            {"Zalrevel.Response.PAP.Diastolic_mmHg", "Integer"},
            {"Zalrevel.Response.PAP.DiastolicTrendMin_mmHg", "Integer"},
            {"Zalrevel.Response.PAP.DiastolicTrendMax_mmHg", "Integer"},
            {"Zalrevel.Response.PAP.Wedge_mmHg", "Integer"},
            {"Zalrevel.Response.PAP.WedgeTrendMin_mmHg", "Integer"},
            {"Zalrevel.Response.PAP.WedgeTrendMax_mmHg", "Integer"},
            {"Zalrevel.Response.PAP.FlatLine", "Bool"},
            {"Zalrevel.Response.PerfusionStop", "Bool"},
            {"Zalrevel.Response.pH", "Double"},
            {"Zalrevel.Response.pHTrendMin", "Double"},
            {"Zalrevel.Response.pHTrendMax", "Double"},
            {"Zalrevel.Response.PTC", "Integer"},
            {"Zalrevel.Response.PTCTrendMin", "Integer"},
            {"Zalrevel.Response.PTCTrendMax", "Integer"},
            {"Zalrevel.Response.Pulses.Silence", "Bool"},
            {"Zalrevel.Response.Pulses.EnablePulseRules", "Bool"},
            {"Zalrevel.Response.Pulses.Central", "PulseEnum"},
            {"Zalrevel.Response.Pulses.Central.Limited", "PulseEnum"},
            {"Zalrevel.Response.Pulses.RightLeg", "PulseEnum"},
            {"Zalrevel.Response.Pulses.RightLeg.Limited", "PulseEnum"},
            {"Zalrevel.Response.Pulses.LeftLeg", "PulseEnum"},
            {"Zalrevel.Response.Pulses.LeftLeg.Limited", "PulseEnum"},
            {"Zalrevel.Response.Pulses.RightFoot", "PulseEnum"},
            {"Zalrevel.Response.Pulses.RightFoot.Limited", "PulseEnum"},
            {"Zalrevel.Response.Pulses.LeftFoot", "PulseEnum"},
            {"Zalrevel.Response.Pulses.LeftFoot.Limited", "PulseEnum"},
            {"Zalrevel.Response.Pulses.RightArm", "PulseEnum"},
            {"Zalrevel.Response.Pulses.RightArm.Limited", "PulseEnum"},
            {"Zalrevel.Response.Pulses.LeftArm", "PulseEnum"},
            {"Zalrevel.Response.Pulses.LeftArm.Limited", "PulseEnum"},
            {"Zalrevel.Response.Pulses.RightHand", "PulseEnum"},
            {"Zalrevel.Response.Pulses.RightHand.Limited", "PulseEnum"},
            {"Zalrevel.Response.Pulses.LeftHand", "PulseEnum"},
            {"Zalrevel.Response.Pulses.LeftHand.Limited", "PulseEnum"},
            {"Zalrevel.Response.Pulses.Femoral", "PulseEnum"},
            {"Zalrevel.Response.Pulses.Femoral.Limited", "PulseEnum"},
            {"Zalrevel.Response.Pulses.Neck", "PulseEnum"},
            {"Zalrevel.Response.Pulses.Neck.Limited", "PulseEnum"},
            {"Zalrevel.Response.Pulses.Umbilical", "PulseEnum"},
            {"Zalrevel.Response.Pulses.Umbilical.Limited", "PulseEnum"},
            {"Zalrevel.Response.Respiration.awRR_BreathsPerMinute", "Integer"},
            {"Zalrevel.Response.Respiration.RR_BreathsPerMinute", "Integer"},
            {"Zalrevel.Response.Respiration.RRTrendMin_BreathsPerMinute", "Integer"},
            {"Zalrevel.Response.Respiration.RRTrendMax_BreathsPerMinute", "Integer"},
            {"Zalrevel.Response.Respiration.CO2Exhalation", "Bool"},
            {"Zalrevel.Response.Respiration.ChestRise", "ChestRiseEnum"},
            {"Zalrevel.Response.Respiration.BreathingPattern", "BreathingPatternEnum"},
            {"Zalrevel.Response.Scenario.Pause", "Bool"},
            {"Zalrevel.Response.Scenario.Stop", "Bool"},
            {"Zalrevel.Response.Secretions.Sweat", "Bool"},
            {"Zalrevel.Response.Secretions.Ears", "Bool"},
            {"Zalrevel.Response.Secretions.Eyes", "Bool"},
            {"Zalrevel.Response.Secretions.Nose", "Bool"},
            {"Zalrevel.Response.Secretions.Mouth", "Bool"},
            {"Zalrevel.Response.Secretions.Urine", "UrineFlowEnum"},
            {"Zalrevel.Response.Secretions.Froth", "Bool"},
            {"Zalrevel.Response.Shock.Threshold_Joule", "Integer"},
            {"Zalrevel.Response.SpO2.Value_Percent", "Integer"},
            {"Zalrevel.Response.SpO2.ValueTrendMin_Percent", "Integer"},
            {"Zalrevel.Response.SpO2.ValueTrendMax_Percent", "Integer"},
            {"Zalrevel.Response.SpO2.CyanosisThreshold_Percent", "Integer"},
            {"Zalrevel.Response.Temp.TBlood_Celcius", "Double"},
            {"Zalrevel.Response.Temp.TBloodTrendMin_Celcius", "Double"},
            {"Zalrevel.Response.Temp.TBloodTrendMax_Celcius", "Double"},
            {"Zalrevel.Response.Temp.TPeri_Celcius", "Double"},
            {"Zalrevel.Response.Temp.TPeriTrendMin_Celcius", "Double"},
            {"Zalrevel.Response.Temp.TPeriTrendMax_Celcius", "Double"},
            {"Zalrevel.Response.TOF.Count", "Integer"},
            {"Zalrevel.Response.TOF.CountTrendMin", "Integer"},
            {"Zalrevel.Response.TOF.CountTrendMax", "Integer"},
            {"Zalrevel.Response.TOF.Percent", "Integer"},
            {"Zalrevel.Response.TOF.PercentTrendMin", "Integer"},
            {"Zalrevel.Response.TOF.PercentTrendMax", "Integer"},
            {"Zalrevel.Response.VocalSoundPossible", "Bool"},
            {"Zalrevel.Response.Pregnant.ContractionPhase", "ContractionPhaseEnum"},
            {"Zalrevel.Response.Pregnant.IsDelivering", "Bool"},
            {"Zalrevel.Response.Pregnant.PauseDelivering", "Bool"},
            {"Zalrevel.Response.Pregnant.ShoulderDystociaResolved", "Bool"},
            {"Zalrevel.Response.Pregnant.DeliverInXContractions", "Integer"},
            {"Zalrevel.Response.Pregnant.ContinuousPushing", "Bool"},
            {"Zalrevel.Response.Pregnant.ForceFinalPush", "Bool"},
            {"Zalrevel.Response.Pregnant.BoggyUterus", "BoggyUterusEnum"},
            {"Zalrevel.Response.Pregnant.UterusPressure_Percent", "Integer"},
            {"Zalrevel.Response.CTG.FHR.Pattern", "String"},
            {"Zalrevel.Response.CTG.UA.Pattern", "String"},
            {"Zalrevel.Response.CTG.BV.Pattern", "String"},
            {"Zalrevel.Response.CTG.Combined.Pattern", "String"},
            {"Zalrevel.Response.CTG.FHR.Baseline", "Integer"},
            {"Zalrevel.Response.CTG.FHR.BaselineTrendMin", "Integer"},
            {"Zalrevel.Response.CTG.FHR.BaselineTrendMax", "Integer"},
            {"Zalrevel.Response.CTG.FHR.Offset", "Double"},
            {"Zalrevel.Response.CTG.FHR.Acceleration", "Double"},
            {"Zalrevel.Response.CTG.FHR.EarlyDeceleration", "Double"},
            {"Zalrevel.Response.CTG.FHR.LateDeceleration", "Double"},
            {"Zalrevel.Response.CTG.FHR.VariableDeceleration", "Double"},
            {"Zalrevel.Response.CTG.FHR.SynchedDeceleration", "Double"},
            {"Zalrevel.Response.CTG.FHR.Sinusoid", "Bool"},
            {"Zalrevel.Response.CTG.FHR.Rate", "Integer"},
            {"Zalrevel.Response.CTG.BV.LTVGain", "Double"},
            {"Zalrevel.Response.CTG.BV.LTVGainTrendMin", "Double"},
            {"Zalrevel.Response.CTG.BV.LTVGainTrendMax", "Double"},
            {"Zalrevel.Response.CTG.BV.LTVFreq", "Double"},
            {"Zalrevel.Response.CTG.BV.LTVFreqTrendMin", "Double"},
            {"Zalrevel.Response.CTG.BV.LTVFreqTrendMax", "Double"},
            {"Zalrevel.Response.CTG.BV.STVGain", "Double"},
            {"Zalrevel.Response.CTG.BV.STVGainTrendMin", "Double"},
            {"Zalrevel.Response.CTG.BV.STVGainTrendMax", "Double"},
            {"Zalrevel.Response.CTG.UA.Pressure", "Double"},
            {"Zalrevel.Response.CTG.UA.Baseline", "Double"},
            {"Zalrevel.Response.CTG.UA.Offset", "Double"},
            {"Zalrevel.Response.CTG.UA.Interval", "Integer"},
            {"Zalrevel.Response.CTG.UA.IntervalTrendMin", "Integer"},
            {"Zalrevel.Response.CTG.UA.IntervalTrendMax", "Integer"},
            {"Zalrevel.Response.CTG.UA.Duration", "Integer"},
            {"Zalrevel.Response.CTG.UA.DurationTrendMin", "Integer"},
            {"Zalrevel.Response.CTG.UA.DurationTrendMax", "Integer"},
            {"Zalrevel.Response.CTG.UA.ContractionHeight", "Double"},
            {"Zalrevel.Response.Config.BirthingPosition", "BirthingPositionEnum"},
            {"Zalrevel.Response.Config.UpperPortBleeding", "BleedingConfigurationEnum"},
            {"Zalrevel.Response.Config.LowerPortBleeding", "BleedingConfigurationEnum"},
            {"Zalrevel.Response.QCPR.TotalScore_Percent", "Integer"},
            {"Zalrevel.Response.QCPR.CompressionScore_Percent", "Integer"},
            {"Zalrevel.Response.QCPR.CompressionTotalHandPosOK_Percent", "Integer"},
            {"Zalrevel.Response.QCPR.CompressionLatestHandPosOK", "Bool"},
            {"Zalrevel.Response.QCPR.CompressionLatestDepth_mm", "Integer"},
            {"Zalrevel.Response.QCPR.CompressionLatestReleaseDepth_mm", "Integer"},
            {"Zalrevel.Response.QCPR.CompressionTotalAverageDepth_mm", "Integer"},
            {"Zalrevel.Response.QCPR.CompressionTotalAverageReleaseDepth_mm", "Integer"},
            {"Zalrevel.Response.QCPR.CompressionMovingAverageRate_cpm", "Integer"},
            {"Zalrevel.Response.QCPR.CompressionTotalAverageRate_cpm", "Integer"},
            {"Zalrevel.Response.QCPR.CompressionCyclesCount", "Integer"},
            {"Zalrevel.Response.QCPR.CompressionTotalCount", "Integer"},
            {"Zalrevel.Response.QCPR.CompressionTimeSinceLast_Seconds", "Double"},
            {"Zalrevel.Response.QCPR.VentilationScore_Percent", "Integer"},
            {"Zalrevel.Response.QCPR.VentilationDuringCompression", "Bool"},
            {"Zalrevel.Response.QCPR.VentilationMovingAverageRate_vpm", "Integer"},
            {"Zalrevel.Response.QCPR.VentilationTotalAverageRate_vpm", "Integer"},
            {"Zalrevel.Response.QCPR.VentilationLatestVolume_ml", "Integer"},
            {"Zalrevel.Response.QCPR.VentilationTotalAverageVolume_ml", "Integer"},
            {"Zalrevel.Response.QCPR.VentilationLatestInflationTime_ms", "Integer"},
            {"Zalrevel.Response.QCPR.VentilationTotalAverageInflationTime_ms", "Integer"},
            {"Zalrevel.Response.QCPR.VentilationCyclesCount", "Integer"},
            {"Zalrevel.Response.QCPR.VentilationTotalCount", "Integer"},
            {"Zalrevel.Response.QCPR.NoFlowTotalAverageTime_Seconds", "Integer"},
            {"Zalrevel.Response.QCPR.NoFlowTotalFraction_Percent", "Integer"},
            {"Zalrevel.Response.Simulation.Compression.IsON", "Bool"},
            {"Zalrevel.Response.Simulation.Compression.Rate_cpm", "Integer"},
            {"Zalrevel.Response.Simulation.Compression.Depth_mm", "Integer"},
            {"Zalrevel.Response.Simulation.Compression.ReleaseDepth_mm", "Integer"},
            {"Zalrevel.Response.Simulation.Compression.HandPosOK_Percent", "Integer"}
        };

        /// <summary>
        /// The debug helpers inspect the generated resource classes by reflection rather than going
        /// through their ResourceManager.
        /// </summary>
        public static List<string> Debug_GetEventResources()
        {
            return Debug_GetAllResourceKeys(typeof(ZalrevelEventResources));
        }

        public static List<string> Debug_GetResponseResources()
        {
            return Debug_GetAllResourceKeys(typeof(ZalrevelResponses));
        }

        static List<string> Debug_GetAllResourceKeys(Type resourceType)
        {
            var returnValue = new List<string>();
            // Generated resx designer classes expose their strings as non-public static
            // properties, which is why these binding flags are used.
            var propertyInfos = resourceType.GetProperties(BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var propertyInfo in propertyInfos)
            {
                // Properties of other types, such as the designer's ResourceManager and Culture
                // accessors, are skipped.
                if (propertyInfo.PropertyType != typeof(string))
                {
                    continue;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Makes key lookups in the default-action and response resources ignore letter case, so
        /// "Action_start" and "Action_Start" resolve alike. It runs once, after the static field
        /// initializers and before any static member is first used.
        /// </summary>
        static Translator()
        {
            ZalrevelDefaultAction.ResourceManager.IgnoreCase = true;
            ZalrevelResponses.ResourceManager.IgnoreCase = true;
        }

        /// <summary>
        /// When true, Translate_ also searches the patient resources, after every other group. The
        /// patient-specific methods search those resources whatever this is set to.
        /// </summary>
        public static bool UsePatientResources { get; set; } = false;

        public static void AddApplicationResource(System.Resources.ResourceManager rm)
        {
            applicationResources.Add(new ZalrevelResourceManager(rm));
        }

        /// <summary>
        /// Registers a scenario resx stream under a name built from the language, e.g. German gives
        /// "Scenario.de.resx". With a null session nothing happens. When a session is given,
        /// language must not be null.
        /// </summary>
        public static void AddSessionResource(SessionTranslationData session, CultureInfo language, Stream resxFileStream)
        {
            if (session != null)
            {
                session.AddTranslationResource("Scenario." +
                    language.TwoLetterISOLanguageName + ".resx", resxFileStream);
            }
        }

        /// <summary>
        /// Null-tolerant wrapper: the stream reaches the session only when a session exists.
        /// ClearSessionData below follows the same pattern.
        /// </summary>
        public static void AddEventStandard(SessionTranslationData scenarioTranslations, string standardName, Stream standardFile)
        {
            if (scenarioTranslations != null)
            {
                scenarioTranslations.AddEventStandardFromStream(standardName, standardFile);
            }
        }

        public static void ClearSessionData(SessionTranslationData scenarioTranslations)
        {
            if (scenarioTranslations != null)
            {
                scenarioTranslations.Clear();
            }
        }

        /// <summary>
        /// Uses the first argument that starts with "lang=" in any letter case, so "LANG=de-AT"
        /// yields "de-AT". Without such an argument the empty string is passed on, and
        /// SetWantedCultureFromString turns it into "en".
        /// </summary>
        public static string SetWantedCultureFromStartArgs(SessionTranslationData scenarioTranslations, string[] args)
        {
            string languageToUse = "";

            foreach (var commandLineArg in args)
            {
                if (commandLineArg.ToLower().StartsWith("lang="))
                {
                    languageToUse = commandLineArg.Substring("lang=".Length);
                    // Only the first matching argument counts, so later "lang=" arguments are
                    // ignored.
                    break;
                }
            }

            return SetWantedCultureFromString(scenarioTranslations, languageToUse);
        }

        /// <summary>
        /// Stores the culture as given, without the alias mapping or fallback of the string
        /// overload. It returns the culture's Name, e.g. "de-DE". A null culture throws.
        /// </summary>
        public static string SetWantedCulture(SessionTranslationData scenarioTranslations, CultureInfo languageToUse)
        {
            if (scenarioTranslations != null)
            {
                scenarioTranslations.LookupLanguage = languageToUse;
            }
            return languageToUse.Name;
        }

        /// <summary>
        /// Normalizes a language tag, stores it on the session and returns the tag actually used.
        /// That tag is lower-cased with the aliases below applied, or it is "en" after any failure.
        /// </summary>
        public static string SetWantedCultureFromString(SessionTranslationData scenarioTranslations, string languageToUse)
        {
            try
            {
                if (languageToUse.Length == 0)
                {
                    languageToUse = "en";
                }

                languageToUse = languageToUse.ToLower();

                // Aliases are checked after lower-casing. "us" becomes "en-us", and "zh" and
                // "zh-cn" both become "zh-CN", which is the only result that is not all lower
                // case.
                switch (languageToUse)
                {
                    case "us":
                        languageToUse = "en-us";
                        break;
                    case "zh":
                    case "zh-cn":
                        languageToUse = "zh-CN";
                        break;
                }

                // The CultureInfo is built only when a session exists. With a null session an
                // unknown tag raises nothing, so it is returned as given and does not fall back to
                // "en".
                if (scenarioTranslations != null)
                {
                    scenarioTranslations.LookupLanguage = new CultureInfo(languageToUse);
                }
            }
            catch (Exception)
            {
                // A missing or unknown language falls back to "en", as an empty one does.
                languageToUse = "en";
                if (scenarioTranslations != null)
                {
                    scenarioTranslations.LookupLanguage = new CultureInfo(languageToUse);
                }
            }

            return languageToUse;
        }

        /// <summary>
        /// Translates the text content of an XML string and returns the edited string, keeping the
        /// markup as it is. Text nodes are handled only when tags is null or lists the name of the
        /// enclosing element. The reader walks the original input while replacements are spliced
        /// into a copy. For that reason positions are found by searching the copy rather than taken
        /// from the reader.
        /// </summary>
        public static string TranslateXml(string originalXmlData, string alias = null, SessionTranslationData session = null, List<string> tags = null)
        {
            string propertyNodeName = null;
            int insertCharOffset = 0;
            string xmlDataString = originalXmlData;

            using (MemoryStream inputMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(originalXmlData)))
            using (XmlReader reader = XmlReader.Create(inputMemoryStream))
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element: // The node is an element.
                            // The element name without any "AA:" prefix is what gets matched
                            // against tags, so <AA:Name> matches the tag "Name". Because end
                            // elements are not handled, text is attributed to the element that was
                            // opened most recently.
                            propertyNodeName = reader.Name;
                            if (propertyNodeName.StartsWith("AA:"))
                                propertyNodeName = propertyNodeName.Substring("AA:".Length);
                            // Each element's Alias attribute replaces the alias used for the text
                            // that follows, including the value passed in. It is null when the
                            // attribute is absent.
                            alias = reader.GetAttribute("Alias");
                            // Moves a search cursor to the next occurrence of the element name
                            // after the previous one. If the name is not found, the cursor becomes
                            // -1, and the Math.Max below then makes the text search start from the
                            // beginning.
                            insertCharOffset = xmlDataString.IndexOf(propertyNodeName, insertCharOffset + 1);
                            break;

                        case XmlNodeType.Text:
                            if (propertyNodeName != null && reader.Value != null)
                            {
                                if (tags == null || tags.Contains(propertyNodeName))
                                {
                                    // The reader has already unescaped entities, so the value is
                                    // translated in its plain form, with this element's alias and
                                    // the given session.
                                    string translated = Translate(reader.Value, false, alias, session);
                                    // Only this node's text is replaced: the first occurrence of
                                    // its raw (escaped) form after the current element's start tag.
                                    string rawValue = EscapeXmlText(reader.Value);
                                    // When no '>' follows the cursor, IndexOf gives -1, so the
                                    // search starts at 0. A value that cannot be found leaves the
                                    // string unchanged.
                                    int textStart = xmlDataString.IndexOf(rawValue, xmlDataString.IndexOf('>', Math.Max(insertCharOffset, 0)) + 1);
                                    if (textStart >= 0)
                                    {
                                        // The translation is re-escaped for &, < and > so that it
                                        // reads as text content and not as markup.
                                        xmlDataString = xmlDataString.Substring(0, textStart) + EscapeXmlText(translated) + xmlDataString.Substring(textStart + rawValue.Length);
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            return xmlDataString;
        }

        /// <summary>
        /// Escapes only &amp;, &lt; and &gt;. The ampersand is replaced first so that the entities
        /// produced afterwards are not escaped a second time.
        /// </summary>
        private static string EscapeXmlText(string text)
        {
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// This is the best-effort method for translations. It tries to identify specific translations based on their ID/key, 
        /// and if it cannot, then it just tries to translate the key directly. After that, if no translation has been found 
        /// it will use the key as translation.
        /// </summary>
        /// <param name="key">The identification of the translation. This might be used directy as key in a resx file</param>
        /// <param name="shortVersion">If true, a shorter version of the translation is wanted.</param>
        /// <param name="alias">This is the writing-in-question's alias for the key</param>
        /// <param name="session">The session specific scenario translation data</param>
        /// <returns>The translation specified by the key. If not found, then the returned value is the key itself.</returns>
        public static string Translate(string key, bool shortVersion = false, string alias = null, SessionTranslationData session = null)
        {
            // Keys starting with "¤" are model texts and never reach the general chain below.
            if (key.StartsWith("¤"))
            {
                return TranslateModelText(key, session);
            }

            // Event and drug ids go to their own translators and skip every fallback below.
            if (key.StartsWith(Translator.ZalrevelEvent)|| key.StartsWith(Translator.ZalrevelEventSpecial))
            {
                return TranslateEvent(key, shortVersion, alias, session);
            }

            if(key.StartsWith(Translator.ZalrevelDrug) || key.StartsWith(Translator.ZalrevelInfusionStopDrug))
            {
                return TranslateDrug(key, shortVersion, alias, session);
            }

            // General chain, where each step runs only if the previous one gave null or "": all
            // resource groups through Translate_, then the drug variants, then the enum prefixes,
            // then a reverse drug lookup.
            string translation = Translate_(FixShort(key, shortVersion), alias, session);

            if (translation == null || translation == "")
            {
                // TranslateDrug_ also tries the "DrugName_", "DrugCategory_" and "AdminType_"
                // forms of the key.
                translation = TranslateDrug_(FixShort(key, shortVersion), alias, session);
            }
            if (translation == null || translation == "")
            {
                // Response enum prefixes, tried in this order against the response resources only,
                // where the first non-empty hit wins. For key "Normal" the lookups are
                // "StandardPresets_Normal", then "VocalSound_Normal", and so on. Here the key is
                // used without the "_Short" suffix.
                var prefixes = new string[] { "StandardPresets" , "VocalSound", "UrineFlowEnum", "ConvulsionTypeEnum", "BoggyUterusEnum",
                                              "BleedingTypeEnum", "PneumothoraxEnum", "BasicRhythmEnum", "BreathingPatternEnum",
                                              "BowelSoundEnum", "ExtraSystoleEnum", "EyeBlinkRateEnum", "EyelidStatusEnum", "EyeLightSensitivityEnum",
                                              "EyePupilSizeEnum", "HeartSoundEnum", "LungSoundEnum", "MuscleToneTypeEnum",
                                              "BirthingPositionEnum", "PulseEnum", "ChestRiseEnum", "StomachDistentionEnum",
                                              "MediaSizeEnum","Zalrevel.Response.TorsoMotion_Percent_Mapping"
                                            };
                foreach(var prefix in prefixes)
                {
                    translation = TranslateResponse_(prefix + "_" + key, session);
                    if (translation != null && translation != "")
                    {
                        break;
                    }
                }
            } 
            if (translation == null || translation == "")
            {
                // A key that equals a drug's displayed text in the invariant culture is mapped
                // back to its resource key and translated as a drug. This lets text that is
                // already a drug display string be translated again.
                var drugKey = ReverseLookup(drugResources, key, null);
                if( drugKey != null )
                {
                    translation = TranslateDrug(drugKey, shortVersion, alias, session);
                }
            }

            // After a total miss, FinalTranslation returns the alias if one was given and the key
            // otherwise.
            return FinalTranslation(translation, key, alias, session);
        }

        /// <summary>
        /// For example, with ManikinUsed "Baby" the key "X" is first tried as "Baby_X". If
        /// ManikinUsed is empty, only the plain key is tried.
        /// </summary>
        public static string TranslateManikinDependent(string key, bool shortVersion = false, string alias = null, SessionTranslationData session = null)
        {
            string translation = "";
            var manikinKey = ManikinUsed + "_" + key;
            if (ManikinUsed.Length > 0)
            {
                translation = Translate(manikinKey, shortVersion, alias, session);
            }
            // Translate returns the key itself, or the alias when one is given, on a miss, so
            // comparing the result with those is how a miss is detected.
            if (translation.Length == 0 || translation == manikinKey || (alias != null && translation == alias))
            {
                translation = Translate(key, shortVersion, alias, session);
            }
            return translation;
        }

        /// <summary>
        /// Model texts are looked up only in the model resources, with a leading "¤" replaced by
        /// "Model_", so "¤Breathing" becomes "Model_Breathing". On a miss the rewritten key is
        /// returned, not the original text.
        /// </summary>
        public static string TranslateModelText(string modelText, SessionTranslationData session = null)
        {
            if (modelText.StartsWith("¤"))
            {
                modelText = "Model_" + modelText.Substring(1);
            }

            return FinalTranslation(TranslateModelText_(modelText, session), modelText, null, session);
        }

        /// <summary>
        /// Custom events are looked up only in session data, and on a miss FinalTranslation drops
        /// their "Custom.Event." prefix. Other events go through TranslateEvent_, which chooses
        /// special-event, drug or event resources by prefix.
        /// </summary>
        public static string TranslateEvent(string eventId, bool shortVersion = false, string alias = null, SessionTranslationData session = null)
        {
            if (eventId.StartsWith("Custom.Event."))
            {
                return TranslateSession(eventId, shortVersion, alias, session);
            }
            return FinalTranslation(TranslateEvent_(FixShort(eventId, shortVersion), alias, session), eventId, alias, session);
        }

        /// <summary>
        /// Translates an event value, first as "&lt;eventId&gt;_&lt;value&gt;" and then as the
        /// value alone, so the id-specific entry takes precedence. The session's unit for the event
        /// is then appended with a space. For custom events only the session is consulted, and no
        /// unit is added.
        /// </summary>
        public static string TranslateEventValue(string eventId, string eventValue, bool shortVersion = false, SessionTranslationData session = null)
        {
            if (eventId.StartsWith("Custom.Event."))
            {
                return TranslateSession(eventValue, shortVersion, null, session);
            }

            string translation = Translate_(FixShort(eventId + "_" + eventValue, shortVersion), null, session);
            if (translation == null || translation == "")
            {
                translation = Translate_(FixShort(eventValue, shortVersion), null, session);
            }

            // Key and alias are both the raw value, so a miss returns the value itself and never
            // the composite key.
            string finalValue = FinalTranslation(translation, eventValue, eventValue, session);

            var eventValueUnit = TranslateEventValueUnit(eventId, session);
            if (eventValueUnit != null && eventValueUnit != "")
            {
                finalValue = finalValue + " " + eventValueUnit;
            }

            return finalValue;
        }

        /// <summary>
        /// Units come only from the session's table. Without a session or a matching entry the
        /// result is "", never null. TranslateResponseValueUnit below follows the same rule for
        /// responses.
        /// </summary>
        public static string TranslateEventValueUnit(string eventId, SessionTranslationData session = null)
        {
            string unit = "";
            if (session != null && session.EventValueUnits != null && session.EventValueUnits.TryGetValue(eventId, out unit))
            {
                return unit;
            }
            return "";
        }

        public static string TranslateResponseValueUnit(string responseId, SessionTranslationData session = null)
        {
            string unit = "";
            if (session != null && session.ResponseValueUnits != null && session.ResponseValueUnits.TryGetValue(responseId, out unit))
            {
                return unit;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// The best-effort translator for responses.
        /// </summary>
        /// <param name="key">The ID of the response</param>
        /// <param name="shortVersion">If true, the shorter version of the translation is chosen.</param>
        /// <param name="session"></param>
        /// <returns>The translation of the specified response</returns>
        public static string TranslateResponse(string key, bool shortVersion = false, SessionTranslationData session = null)
        {
            // Both attempts give FinalTranslation the plain key, so any miss returns exactly that
            // key. Comparing the result with key therefore detects a failed manikin-specific
            // attempt.
            string translation = "";
            if (ManikinUsed.Length > 0) /* First try to translate a manikin specific response */
            {
                translation = FinalTranslation(TranslateResponse_(FixShort(ManikinUsed + "_" + key, shortVersion), session), key, null, session);
            }
            if (translation.Length == 0 || translation == key) /* Then try a more generic response and hope that it gives something */
            {
                translation = FinalTranslation(TranslateResponse_(FixShort(key, shortVersion), session), key, null, session);
            }

            // A bracketed part of the translation is treated as a unit, e.g. "Heart rate [bpm]".
            // Only the first '[' and the first ']' are used, and a bracket at position 0 is not
            // treated as a unit.
            var eventValueUnit = TranslateResponseValueUnit(key, session);
            int startIndex = translation.IndexOf("[");
            int endIndex = translation.IndexOf("]");

            if (eventValueUnit != null && eventValueUnit != "")
            {
                if (startIndex > 0 && endIndex > startIndex)
                {
                    // Exist in translation resource, but also exist in xaml. So remove it from reses translation.
                    translation = translation.Remove(startIndex, endIndex - startIndex + 1).Replace("  ", " ").Trim();
                }
            }
            else
            {
                if (startIndex > 0 && endIndex > startIndex)
                {
                    // Exist in translation resource, but not defined in xaml. So add here and remove it from reses transaltion.
                    eventValueUnit = translation.Substring(startIndex + 1, endIndex - startIndex - 1);
                    // The unit found in the text is recorded in the session. Without a session it
                    // is not kept, but it is still removed from the text.
                    if (session != null)
                    {
                        session.AddCustomResponseValueUnit(key, eventValueUnit);
                    }
                    // Removing the bracket can leave two spaces in a row, so they are collapsed
                    // and the ends trimmed: "Heart rate [bpm] now" becomes "Heart rate now".
                    translation = translation.Remove(startIndex, endIndex - startIndex + 1).Replace("  ", " ").Trim();
                }
            }

            return translation;
        }

        /// <summary>
        /// Translates an enum value for specific response id enum mapping. Note: The enum type must be defined in the responseId string with "_Mapping_" as a delimiter.
        /// </summary>
        /// <param name="responseId">The reponse id</param>
        /// <param name="mappingEnum">The enumerator mapping</param>
        /// <param name="shortVersion">Set true if short translation version is wanted</param>
        /// <param name="session">(optional) Session translation resource</param>
        /// <returns>Returns the translated enum value</returns>
        public static string TranslateResponseMappingEnum(string responseId, string mappingEnum, bool shortVersion = false, SessionTranslationData session = null)
        {
            // For example, responseId "R" with mappingEnum "Low" gives "R_Mapping_Low", looked up
            // in the response resources. A miss returns that composite key.
            var key = responseId + "_Mapping_" + mappingEnum;
            return FinalTranslation(TranslateResponse_(key, session), key, null, session);
        }

        /// <summary>
        /// Translates a response id based on a specific response value. Example: id ResponseCategory.Param_Value_Upper equals response ResponseCategory.Param, value Value, unit Upper.
		/// Note: Responses of unit type "Bool" will first try to translate as an response value and if not possible directly as a response.
        /// </summary>
        /// <param name="responseId">The response id</param>
        /// <param name="responseValue">The response value</param>
        /// <param name="shortVersion">Set true if short translation version is wanted</param>
        /// <param name="session">(optional) Session translation resource</param>
        /// <returns>Returns the translated response id</returns>
        public static string TranslateResponseValue(string responseId, string responseValue, bool shortVersion = false, SessionTranslationData session = null)
        {
            var baseResponseId = "";
            // The kind comes from responseTypes and decides which branch below builds the text.
            if (responseTypes.ContainsKey(responseId))
            {
                baseResponseId = responseTypes[responseId];
            }
            else
            {
                /* Unknown response ids are used directly as the enum type. */
                baseResponseId = responseId;
            }

            string translation = "";
            switch (baseResponseId)
            {
                // Tries "<id>_<value>" first, e.g. "Zalrevel.Response.Ecg.PEA_True". Translate
                // returns that exact key on a miss, and that equality is what sends the lookup on
                // to the bare value.
                case "Bool":
                    translation = Translate(responseId + "_" + responseValue, shortVersion, null, session);
                    if (translation != null && translation != responseId + "_" + responseValue) break;
                    translation = Translate(responseValue, shortVersion, null, session);
                    break;

                case "String":
                    translation = Translate(responseValue, shortVersion, null, session);
                    break;

                // Numbers are shown as given, with no culture formatting or rounding.
                case "Double":
                case "Integer":
                    translation = responseValue;
                    break;

                // Actions look up "Action_<value>" in the response resources. A miss shows the raw
                // value.
                case "Action":
                    var key = "Action_" + responseValue;
                    translation = FinalTranslation(TranslateResponse_(FixShort(key, shortVersion), session), responseValue, null, session);
                    break;

                // Enum kinds and unknown ids build "<kind>_<value>" and look it up in the response
                // resources. A miss shows the raw value.
                default:
                    var enumKey = baseResponseId + "_" + responseValue;
                    translation = FinalTranslation(TranslateResponse_(FixShort(enumKey, shortVersion), session), responseValue, null, session);
                    break;
            }

            var eventValueUnit = TranslateResponseValueUnit(responseId, session);
            // CTG pattern values may end in the suffix "Local", "Simulation" or "Server". The
            // suffix is stripped and the rest goes through the general Translate chain, replacing
            // the result from above, so "NormalLocal" is translated as "Normal". Values without a
            // suffix keep the translation from the String branch.
            if (responseId =="Zalrevel.Response.CTG.FHR.Pattern"
                ||responseId == "Zalrevel.Response.CTG.UA.Pattern"
                ||responseId == "Zalrevel.Response.CTG.BV.Pattern"
                ||responseId == "Zalrevel.Response.CTG.Combined.Pattern" )
            {  
                if (responseValue.EndsWith("Local"))
                {
                    responseValue = responseValue.Substring(0, responseValue.Length - "Local".Length);
                    translation = Translate(responseValue, shortVersion, null, session);
                }
                else if (responseValue.EndsWith("Simulation"))
                {
                    responseValue = responseValue.Substring(0, responseValue.Length - "Simulation".Length);
                    translation = Translate(responseValue, shortVersion, null, session);                  
                }
                else if (responseValue.EndsWith("Server"))
                {
                    responseValue = responseValue.Substring(0, responseValue.Length - "Server".Length);
                    translation = Translate(responseValue, shortVersion, null, session);
                }
            }

            // Units are appended only to the long version.
            if (eventValueUnit != null && eventValueUnit != "" && !shortVersion)
            {
                translation = translation + " " + eventValueUnit;
            }

            return translation;
        }


        /// <summary>
        /// The translation algorithm used for scenario-specific translations with complex objects. The format is specified in the format string
        /// using C# curly braces. The string should be given without braces to the method, but of course the braces should be there in the resx file.
        /// The items in arguments are inserted into the string.
        /// </summary>
        /// <param name="key">The C# format string. A good reference is at: http://msdn.microsoft.com/en-us/library/fht0f5be.aspx</param>
        /// <param name="arguments">A list of arguments corresponding to the format string.</param>
        /// <param name="session">The Scenario-specific SessionTranslationData object holding translations.</param>
        /// <returns>The formatted translation string.</returns>
        public static string TranslateSessionWithArgs(string key, Dictionary<string, string> arguments, SessionTranslationData session)
        {
            // A fresh empty list is passed because TranslateSession adds a null entry to an empty
            // list. That null makes the lookups consult the session alone, without any resource
            // file.
            return TranslateWithArgs(key, arguments, false, session, new List<ZalrevelResourceManager>());
        }

        public static string TranslateInstructorFeedback(string key, Dictionary<string, string> arguments, SessionTranslationData session)
        {
            // The executer resources supply the format string and the argument texts when the
            // session has no entry for them.
            return TranslateWithArgs(key, arguments, false, session, executerResources);
        }


        protected static string TranslateWithArgs(string key, Dictionary<string, string> arguments, bool shortVersion, SessionTranslationData session, List<ZalrevelResourceManager> resources)
        {
            /*
             * ANALYSIS:
             * The key contains a string that should be formatted with the arguments below.
             * The string is first translated using TranslateSession.
             * For each argument, the argument key is found within the string, and TranslateSession is
             * called on the corresponding value. The value is searched within the formatted string for
             * replacement.
             * After the last argument is processed, the string is returned.
             */
            string formattedString = TranslateSession(key, shortVersion, null, session, resources);

            if (arguments != null)
            {
                // Sort the arguments by descending key length. This is done to ensure that
                //  {Value_Unit} and {Value} are not mixed up.
                List<Tuple<string, string>> sortedArgumentList = new List<Tuple<string, string>>();

                foreach (string argumentKey in arguments.Keys)
                {
                    sortedArgumentList.Add(new Tuple<string, string>(argumentKey, arguments[argumentKey]));
                }

                sortedArgumentList.Sort(new LengthComparer());

                foreach (Tuple<string, string> argument in sortedArgumentList)
                {
                    string argumentKey = "{" + argument.Item1 + "}";

                    if (formattedString.Contains(argumentKey))
                    {
                        // Each argument value is translated with the same session and resources,
                        // so ids can be passed as values.
                        formattedString = formattedString.Replace(argumentKey, TranslateSession(argument.Item2, shortVersion, null, session, resources));
                    }
                }
            }

            return formattedString;
        }

        /// <summary>
        /// Fills "{name}" placeholders with raw values, longest name first, then collapses the ",
        /// ," that empty values leave. For example, "{a}, {b}, {c}" with a="x", b="" and c="y"
        /// gives "x, y". Placeholders that have no argument stay in the text.
        /// </summary>
        public static string FormatWithArgs(string formatting, Dictionary<string, string> arguments)
        {
            if (arguments != null)
            {
                List<Tuple<string, string>> sortedArgumentList = new List<Tuple<string, string>>();

                foreach (string argumentKey in arguments.Keys)
                {
                    sortedArgumentList.Add(new Tuple<string, string>(argumentKey, arguments[argumentKey]));
                }

                sortedArgumentList.Sort(new LengthComparer());

                foreach (Tuple<string, string> argument in sortedArgumentList)
                {
                    string argumentKey = "{" + argument.Item1 + "}";

                    if (formatting.Contains(argumentKey))
                    {
                        formatting = formatting.Replace(argumentKey, argument.Item2);
                    }
                }
            }

            return formatting.Replace(", ,", ",");
        }

        /// <summary>
        /// Fills {route}, {concentration}, {divident} and {divisor} into the format string stored
        /// under the drug key "FORMAT_ROUTE_DATA". If that key is missing, FinalTranslation returns
        /// the key text, which has no placeholders, so the literal key is the result.
        /// </summary>
        public static string TranslateFormattedDrugRouteWithValue(string routeId, string concentration, string dividend, string divisor, bool shortVersion = false, SessionTranslationData session = null)
        {
            string route = TranslateDrugRoute(routeId, shortVersion, session);

            var dictionary = new Dictionary<string, string>();

            dictionary["route"] = route;
            dictionary["concentration"] = concentration;
            dictionary["divident"] = dividend;
            dictionary["divisor"] = divisor;

            var formatting = TranslateDrug("FORMAT_ROUTE_DATA", shortVersion, null, session);

            return FormatWithArgs(formatting, dictionary);
        }

        /// <summary>
        /// Unlike the variant above, the dividend is translated as a drug key before it is
        /// inserted, and there is no divisor.
        /// </summary>
        public static string TranslateFormattedDrugRouteWithFixedDose(string routeId, string dose, string dividend, bool shortVersion = false, SessionTranslationData session = null)
        {
            string route = TranslateDrugRoute(routeId, shortVersion, session);

            string dividendValue = TranslateDrug(dividend, shortVersion, null, session);

            var dictionary = new Dictionary<string, string>();

            dictionary["route"] = route;
            dictionary["dose"] = dose;
            dictionary["divident"] = dividendValue;

            var formatting = TranslateDrug("FORMAT_FIXED_DOSE_ROUTE_DATA", shortVersion, null, session);

            return FormatWithArgs(formatting, dictionary);
        }

        /// <summary>
        /// Gets the translation of a drug route (without containing dose)
        /// </summary>
        /// <param name="routeId">The id of the drug route to be translated.</param>
        /// <param name="session">The session specific translation data. Defaults to null.</param>
        /// <returns>The translation of the specified drug route.</returns>
        public static string TranslateDrugRoute(string routeId, SessionTranslationData session = null)
        {
            return Translator.TranslateDrugRoute(routeId, false, session);
        }


        /// <summary>
        /// Builds a drug line from a format chosen by infusion state and capTotal. A dose that
        /// parses as a number in the current culture is kept as given. Any other dose is first
        /// translated through the session and the logging and presentation resources.
        /// </summary>
        public static string TranslateFormattedDrugWithValue(string drugId, string routeId, string dose, string concentration,
                                                        bool isStartedValid = false, bool hasStarted = false, int capTotal = 0, bool shortVersion = false, string alias = null, SessionTranslationData session = null)
        {
            double numericDose = 0;
            if (!double.TryParse(dose, out numericDose))
            {
                dose = TranslateSession(dose, shortVersion, null, session, loggingAndPresentationResources);
            }
		
            string route = TranslateDrugRoute(routeId, shortVersion, session);
            // Translated again with no session. A numeric dose normally finds no entry and comes
            // back unchanged, and LogMissingTranslation does not record numbers.
            string doseValue = Translator.Translate(dose, false, null, null);
            string drug = TranslateDrug(drugId, shortVersion, alias, session);

            var dictionary = new Dictionary<string, string>();

            dictionary["route"] = route;
            dictionary["dose"] = doseValue;
            dictionary["concentration"] = concentration;
            dictionary["drug"] = drug;

            // Below 60, capTotal is shown as the plain number. From 60 on it is shown as the
            // quotient and a two-digit remainder of division by 60, so 45 gives "45" and 125 gives
            // "2:05".
            if (capTotal < 60)
            {
                dictionary["capTotal"] = "" + capTotal; 
            }
            else
            {
                dictionary["capTotal"] = String.Format( "{0}:{1:00}", capTotal / 60, capTotal % 60 );
            }

            // Format choice: if isStartedValid is false, FORMAT_DRUG_EVENT. If valid but not
            // started, FORMAT_DRUG_STOPPED. If started with capTotal 0, FORMAT_DRUG_STARTED, below
            // 60 the CAPTOTAL form, otherwise the MINSEC form. A negative capTotal takes the
            // CAPTOTAL branch.
            string formatting = "FORMAT_DRUG_STARTED";

            if (isStartedValid)
            {
                if (!hasStarted)
                {
                    formatting = "FORMAT_DRUG_STOPPED";                    
                } 
                else if(capTotal == 0)
                {
                    formatting = "FORMAT_DRUG_STARTED";
                }
                else if(capTotal < 60)
                {
                    formatting = "FORMAT_DRUG_STARTED_CAPTOTAL";
                }
                else
                {
                    formatting = "FORMAT_DRUG_STARTED_CAPTOTAL_MINSEC";                    
                }
            }
            else
            {
                formatting = "FORMAT_DRUG_EVENT";
            }
		    
            // The chosen name is a drug resource key whose value is the actual format string.
            formatting = TranslateDrug(formatting, shortVersion, null, session);
		
            return FormatWithArgs(formatting, dictionary);
        }

        /// <summary>
        /// The "_Short" suffix is added before TranslateDrug_ adds any prefix, so a short drug name
        /// is looked up as "DrugName_&lt;key&gt;_Short".
        /// </summary>
        public static string TranslateDrug(string key, bool shortVersion = false, string alias = null, SessionTranslationData session = null)
        {
            return FinalTranslation(TranslateDrug_(FixShort(key, shortVersion), alias, session), key, alias, session);
        }

        /// <summary>
        /// Looks only at the "DrugName_" entry in the drug resources. On a miss the bare key is
        /// returned, or the alias when one is given. TranslateDrugCategory below does the same with
        /// "DrugCategory_".
        /// </summary>
        public static string TranslateDrugName(string key, bool shortVersion = false, string alias = null, SessionTranslationData session = null)
        {
            return FinalTranslation(TranslateAliasedString_(drugResources, "DrugName_" + FixShort(key, shortVersion), alias, session), key, alias, session);
        }

        public static string TranslateDrugRoute(string key, bool shortVersion = false, SessionTranslationData session = null)
        {
            // Route "-1" stands for any route and is mapped to the "ANYROUTE" entry. On a miss
            // that mapped key is returned.
            if (key == "-1")
            {
                key = "ANYROUTE";
            }
            return FinalTranslation(TranslateAliasedString_(drugResources, "AdminType_" + FixShort(key, shortVersion), null, session), key, null, session);
        }

        public static string TranslateDrugCategory(string key, bool shortVersion = false, string alias = null, SessionTranslationData session = null)
        {
            return FinalTranslation(TranslateAliasedString_(drugResources, "DrugCategory_" + FixShort(key, shortVersion), alias, session), key, alias, session);
        }

        /// <summary>
        /// Searches only the application resources added through AddApplicationResource. The key
        /// also serves as the alias, so a miss returns the key, or the session's event-standard
        /// alias for it when there is one.
        /// </summary>
        public static string TranslateApp(string key, bool shortVersion = false, SessionTranslationData session = null)
        {
            return FinalTranslation(TranslateAliasedString_(applicationResources, FixShort(key, shortVersion), null, session), key, key, session);
        }

        /// <summary>
        /// With a session, lookups run over extraResources, and an empty list gets one null entry
        /// so the session alone is consulted. An empty list passed by a caller is therefore
        /// changed. Without a session, the key is looked up in the logging and presentation
        /// resources in English, and shortVersion, alias and extraResources are ignored.
        /// </summary>
        public static string TranslateSession(string key, bool shortVersion, string alias, SessionTranslationData session, List<ZalrevelResourceManager> extraResources = null)
        {
            if (extraResources == null) extraResources = new List<ZalrevelResourceManager>();
            if (session != null)
            {              
                if (extraResources.Count == 0) extraResources.Add(null);

                return FinalTranslation(TranslateAliasedString_(extraResources, FixShort(key, shortVersion), alias, session), key, alias, session);
            }
            else
            {
                return TranslatePresentation(key, new CultureInfo("en"));
            }
        }
        
        /// <summary>
        /// Returns the first non-null string that the logging and presentation resources hold for
        /// the given culture, or the key itself. The miss is not logged.
        /// </summary>
        public static string TranslatePresentation(string key, CultureInfo specificCulture)
        {
            foreach (var resource in loggingAndPresentationResources)
            {
                string res = resource.GetString(key, specificCulture);
                if (res != null)
                {
                    return res;
                }
            }
            return key;
        }

        public static string TranslatePatientGroup(string group, SessionTranslationData session = null)
        {
            // Patient lookups pass a null key to FinalTranslation. A miss therefore returns null
            // instead of fallback text and is not logged, so callers must handle null.
            return FinalTranslation(TranslateAliasedString_(patientResources, "PatientGroup_" + group, null, session), null, null, session);
        }

        public static string TranslatePatientName(string name, SessionTranslationData session = null)
        {
            // Same null-on-miss rule as TranslatePatientGroup, with the "PatientName_" prefix.
            // TranslatePatientShortDescription uses "PatientShortDescription_".
            return FinalTranslation(TranslateAliasedString_(patientResources, "PatientName_" + name, null, session), null, null, session);
        }
        public static string TranslatePatientNameById(string id, SessionTranslationData session = null)
        {
            // An id such as "p12" loses its leading "p" and becomes "Name_12". Ids without the "p"
            // are used as they are.
            if (id.StartsWith("p"))
            {
                id = id.Substring(1);
            }
            return FinalTranslation(TranslateAliasedString_(patientResources, "Name_" + id, null, session), null, null, session);
        }

        public static string TranslatePatientShortDescription(string shortDescription, SessionTranslationData session = null)
        {
            return FinalTranslation(TranslateAliasedString_(patientResources, "PatientShortDescription_" + shortDescription, null, session), null, null, session);
        }

        public static string TranslatePatientIntroduction(string key, bool shortVersion = false, SessionTranslationData session = null)
        {
            // Key "p3" becomes "Introduction_3", with "_Short" appended for the short version.
            // Resource text may contain literal backslash-n and backslash-t sequences, which are
            // turned into a real newline and tab.
            if (key.StartsWith("p"))
            {
                key = key.Substring(1);
            }
            var patientIntroKey = "Introduction_" + key;
            var introductionTranslation = FinalTranslation(TranslateAliasedString_(patientResources, FixShort(patientIntroKey, shortVersion), null, session), null, null, session);
            return introductionTranslation != null ? introductionTranslation.Replace("\\n", Environment.NewLine).Replace("\\t", "\t") : null;
        }

        public static string TranslatePatientGeneralLearningObjectives(string key, bool shortVersion = false, SessionTranslationData session = null)
        {
            // Same shape and null rule as TranslatePatientIntroduction, with the "GenLearnObj_"
            // prefix.
            if (key.StartsWith("p"))
            {
                key = key.Substring(1);
            }

            var patientIntroKey = "GenLearnObj_" + key;
            var introductionTranslation = FinalTranslation(TranslateAliasedString_(patientResources, FixShort(patientIntroKey, shortVersion), null, session), null, null, session);
            return introductionTranslation != null ? introductionTranslation.Replace("\\n", Environment.NewLine).Replace("\\t", "\t") : null;
        }

        public static string TranslatePatientSpecificLearningObjectives(string key, bool shortVersion = false, SessionTranslationData session = null)
        {
            // Same shape and null rule as TranslatePatientIntroduction, with the "SpeLearnObj_"
            // prefix.
            if (key.StartsWith("p"))
            {
                key = key.Substring(1);
            }

            var patientIntroKey = "SpeLearnObj_" + key;
            var introductionTranslation = FinalTranslation(TranslateAliasedString_(patientResources, FixShort(patientIntroKey, shortVersion), null, session), null, null, session);
            return introductionTranslation != null ? introductionTranslation.Replace("\\n", Environment.NewLine).Replace("\\t", "\t") : null;
        }
      
        /// <summary>
        /// True when the session or any general resource group yields a non-null string, even an
        /// empty one. Unlike Translate, it tries no drug-name, enum-prefix or reverse lookups, and
        /// a "DONT_TRANSLATE:" key always counts as existing.
        /// </summary>
        public static bool TranslationExist(string key, bool shortVersion = false, string alias = null, SessionTranslationData session = null)
        {
            var res = Translate_(FixShort(key, shortVersion), alias, session);
            return res != null;
        }

        /// <summary>
        /// Goes through the various resx files defined by the application to find any translation
        /// </summary>
        /// <param name="key">The id of the translation</param>
        /// <param name="alias"></param>
        /// <param name="session"></param>
        /// <returns>The translation specified by the key</returns>
        static string Translate_(string key, string alias = null, SessionTranslationData session = null)
        {
            // The list is built anew on each call, so AddApplicationResource calls and changes to
            // UsePatientResources take effect on the next lookup. Order is priority: event,
            // special-event, response, logging, executer, drug, model, application, then patient
            // resources.
            List<ZalrevelResourceManager> possibleResources = new List<ZalrevelResourceManager>();
            possibleResources.AddRange(eventResources);
            possibleResources.AddRange(specialEventResources);
            possibleResources.AddRange(responseResources);
            possibleResources.AddRange(loggingAndPresentationResources);
            possibleResources.AddRange(executerResources);
            possibleResources.AddRange(drugResources);
            possibleResources.AddRange(modelResources);
            possibleResources.AddRange(applicationResources);
            if (UsePatientResources)
                possibleResources.AddRange(patientResources);

            return TranslateAliasedString_(possibleResources, key, alias, session);
        }

        /// <summary>
        /// One lookup in one culture, where the session wins over the resource file. The session is
        /// asked with the event standard found during alias resolution. Either source may be null,
        /// and with both null the result is null.
        /// </summary>
        static string TranslateAliasedStringWithCulture_(ZalrevelResourceManager resource, string eventId, string eventStandard, SessionTranslationData scenarioTranslations, CultureInfo culture)
        {
            string eventTextShadow = "";

            if (scenarioTranslations != null && scenarioTranslations.TryTranslateEvent(eventId, eventStandard, ref eventTextShadow, culture))
            {
                return eventTextShadow;
            }

            if (resource != null)
            {
                eventTextShadow = resource.GetString(eventId, culture);
                if (eventTextShadow != null)
                {
                    return eventTextShadow;
                }
            }

            return null;
        }

        static string TranslateModelText_(string modelText, SessionTranslationData session)
        {
            return TranslateAliasedString_(modelResources, modelText, null, session);
        }

        static string TranslateEvent_(string eventId, string alias, SessionTranslationData session)
        {
            // Special events are checked first because their prefix extends the plain event
            // prefix. Drug ids, including stop-infusion ids, go to TranslateDrug_.
            if (eventId.StartsWith(Translator.ZalrevelEventSpecial))
            {
                return TranslateAliasedString_(specialEventResources, eventId, alias, session);
            }
            else if (eventId.StartsWith(Translator.ZalrevelInfusionStopDrug) || eventId.StartsWith(Translator.ZalrevelDrug))
            {
                return TranslateDrug_(eventId, alias, session);
            }
            else
            {
                return TranslateAliasedString_(eventResources, eventId, alias, session);
            }
        }

        /// <summary>
        /// Extracts the string in the passed resource file, or in the active scenarioTranslations, that corresponds to the events alias. 
        /// Scoping is the following: From resources and translation file for alias based on cultureInfo, from resources and translation file based on cultureInfo.Parent, 
        /// and lastly, from resources and translation file based on the CurrentUICulture. 
        /// </summary>
        static string TranslateAliasedString_(List<ZalrevelResourceManager> resources, string key, string alias, SessionTranslationData session)
        {
            string eventTranslation = "";
            string eventStandard = null;

            // Keys marked "DONT_TRANSLATE:" skip every lookup and the alias, and return the text
            // after the marker, so "DONT_TRANSLATE:ECG" gives "ECG".
            if (key.StartsWith("DONT_TRANSLATE:"))
            {
                return key.Substring("DONT_TRANSLATE:".Length);
            }

            // With a session and a non-empty alias, the alias replaces the key. If
            // TryGetEventStandardsAlias succeeds, its updated alias becomes the key and its event
            // standard is passed to every lookup. Otherwise the alias itself is the key. Without a
            // session the alias is ignored here.
            if (session != null && alias != null && alias != "")
            {
                string eventIDAlias = alias;
                if (session.TryGetEventStandardsAlias(key, ref eventIDAlias, ref eventStandard))
                {
                    key = eventIDAlias;
                }
                else
                {
                    key = alias;
                }
            }
            
            if (resources != null)
            {
                // In each pass the session is offered only with the first resource. storedSession
                // is then nulled, so the other resources are searched by file alone. The passes
                // are the session language, its parent, the thread UI culture and then the
                // invariant culture, and the first two need a session.
                SessionTranslationData storedSession = session;
                foreach (var possibleResource in resources)
                {
                    if (session != null)
                    {
                        eventTranslation = TranslateAliasedStringWithCulture_(possibleResource, key, eventStandard, storedSession, session.LookupLanguage);
                        storedSession = null;
                        if (eventTranslation != null) return eventTranslation;
                    }
                }

                storedSession = session;

                foreach (var possibleResource in resources)
                {
                    // The parent pass is skipped when a culture is its own parent, as the
                    // invariant culture is. For "de-AT" this pass uses "de", and for a neutral
                    // "de" it uses the invariant culture.
                    if (session != null && session.LookupLanguage.Parent != null && session.LookupLanguage.Parent != session.LookupLanguage)
                    {
                        eventTranslation = TranslateAliasedStringWithCulture_(possibleResource, key, eventStandard, storedSession, session.LookupLanguage.Parent);
                        storedSession = null;
                        if (eventTranslation != null) return eventTranslation;
                    }             
                }

                storedSession = session;

                foreach (var possibleResource in resources)
                {
                    eventTranslation = TranslateAliasedStringWithCulture_(possibleResource, key, eventStandard, storedSession, Thread.CurrentThread.CurrentUICulture);
                    storedSession = null;
                    if (eventTranslation != null) return eventTranslation;

                    // A second attempt prefixes "Zalrevel.Event." so bare event names resolve
                    // against the event resource files. This is tried only with the UI culture,
                    // and without the session, because storedSession is already null by this
                    // point.
                    eventTranslation = TranslateAliasedStringWithCulture_(possibleResource, ZalrevelEvent + key, eventStandard, storedSession, Thread.CurrentThread.CurrentUICulture);
                    if (eventTranslation != null) return eventTranslation;
                }

                storedSession = session;
                foreach (var possibleResource in resources)
                {
                    eventTranslation = TranslateAliasedStringWithCulture_(possibleResource, key, eventStandard, storedSession, CultureInfo.InvariantCulture);
                    storedSession = null;
                    if (eventTranslation != null) return eventTranslation;
                }
            }
            
            // null, not "", is how a miss is reported to callers.
            return null;
        }

        static string TranslateResponse_(string responseId, SessionTranslationData session)
        {
            string trendString = "";
            
            // Only one of TrendMin and TrendMax is handled per key. TrendMin wins if both appear.
            // The marker is removed so the base response text is found, and the translated trend
            // word is appended after a space. For example,
            // "Zalrevel.Response.Ecg.HeartRateTrendMin_bpm" looks up
            // "Zalrevel.Response.Ecg.HeartRate_bpm" and then adds the TrendMin text.
            if (responseId.Contains(Translator.TrendMin))
            {
                // TrendMin and TrendMax must be removed before the response text extraction can work.
                responseId = responseId.Replace(Translator.TrendMin, "");
                // Replace removes every occurrence of the marker, not only the first one.
                trendString = " " + TranslateAliasedString_(responseResources, "ZalrevelResponse_TrendMin", null, session);
            }
            else if(responseId.Contains(Translator.TrendMax))
            {
                responseId = responseId.Replace(Translator.TrendMax, "");
                trendString = " " + TranslateAliasedString_(responseResources, "ZalrevelResponse_TrendMax", null, session);
            }

            // On a miss this returns "" rather than null, and the callers' empty-string checks and
            // FinalTranslation treat "" as a miss. If the trend word itself is missing, " " + null
            // appends only a space.
            var translatedResponseText = TranslateAliasedString_(responseResources, responseId, null, session);
            if(translatedResponseText == null)
            {
                return "";
            }
            return translatedResponseText + trendString;
        }

        static string TranslateDrug_(string key, string alias, SessionTranslationData session)
        {
            string translation = null;
            // Enum-style prefixes are rewritten to the names the drug resources use, so
            // "AdminTypeEnum_IV" becomes "AdminType_IV".
            if (key.StartsWith("DrugCategoryEnum_"))
            {
                key = key.Replace("DrugCategoryEnum_","DrugCategory_");
            }

            if (key.StartsWith("AdminTypeEnum_"))
            {
                key = key.Replace("AdminTypeEnum_", "AdminType_");
            }

            // For stop-infusion ids the full id is tried first, then the drug name that follows
            // the prefix, so "Zalrevel.Drug.Stop.Heparin" tries "DrugName_Heparin". Any hit gets
            // the stop-infusion description appended in parentheses. If both miss, the lookup
            // falls through to the generic attempts below.
            if (key.StartsWith(Translator.ZalrevelInfusionStopDrug))
            {
                if (translation == null)
                {
                    translation = TranslateAliasedString_(drugResources, key, alias, session);
                }
                // This translation will not be specified in neither resx file nor xml standard. The translation generating
                // this will be "<Drug Name> (<Stop Infusion>)".
                var stopEventStrippedFromStop = key.Replace(Translator.ZalrevelInfusionStopDrug, Translator.ZalrevelDrug);
                stopEventStrippedFromStop = stopEventStrippedFromStop.Substring(Translator.ZalrevelDrug.Length);
                if (translation == null)
                {
                    translation = TranslateAliasedString_(drugResources, "DrugName_" + stopEventStrippedFromStop, alias, session);
                }
                if (translation != null)
                {
                    translation = translation + " (" + TranslateAliasedString_(drugResources, "Drug_StopInfusionDescription", null, session) + ")";
                }
            }
            else if (key.StartsWith(Translator.ZalrevelDrug))
            {
                // Plain drug ids return here, possibly with null, and skip the generic attempts
                // below. The fallback is "DrugName_" plus the id without its prefix.
                translation = TranslateAliasedString_(drugResources, key, alias, session);
                var eventIDMinusPrefix = key.Substring(Translator.ZalrevelDrug.Length);
                if (eventIDMinusPrefix.StartsWith("Stop."))
                { 
                    eventIDMinusPrefix = eventIDMinusPrefix.Substring("Stop.".Length);
                }


                if (translation == null)
                {
                    translation = TranslateAliasedString_(drugResources, "DrugName_" + eventIDMinusPrefix, alias, session);
                }
                return translation;
            }
            
            
            
            // Other keys try the key itself and then the "DrugName_", "DrugCategory_" and
            // "AdminType_" forms, all without alias. So "Heparin" tries "Heparin", then
            // "DrugName_Heparin", and so on.
            if (translation == null)
            {
                translation = TranslateAliasedString_(drugResources, key, null, session);
            }

            if (translation == null)
            {
                translation = TranslateAliasedString_(drugResources, "DrugName_" + key, null, session);
            }

            if (translation == null)
            {
                translation = TranslateAliasedString_(drugResources, "DrugCategory_" + key, null, session);
            }

            if (translation == null)
            {
                translation = TranslateAliasedString_(drugResources, "AdminType_" + key, null, session);
            }
            return translation;
        }

        /// <summary>
        /// Goes through the list of resources and tests to see if key exists in any.
        /// </summary>
        /// <param name="key">The translation id</param>
        /// <param name="resources">A list of resources</param>
        /// <returns>The translation if found. null otherwise.</returns>
        static string TranslateFromResources(string key, List<ZalrevelResourceManager> resources, CultureInfo wantedCulture)
        {
            // List order is priority: the first non-null string wins, and null means no resource
            // has the key.
            foreach (var resource in resources)
            {
                string eventText = resource.GetString(key, wantedCulture);
                if (eventText != null)
                {
                    return eventText;
                }
            }
            return null;
        }

        /// <summary>
        /// For example, "Zalrevel.Event.Start" becomes "Zalrevel.Event.Start_Short" when the short
        /// version is wanted. Callers apply this before adding prefixes, so the suffix ends the
        /// final key.
        /// </summary>
        static string FixShort(string key, bool getShortVersion)
        {
            if (getShortVersion)
            {
                return key + "_Short";
            }
            else
            {
                return key;
            }
        }

        /// <summary>
        /// Turns a lookup result into display text, where null or "" counts as a miss. A miss is
        /// logged and the result becomes the key without any "Custom.Event." prefix. If an alias is
        /// given, the alias is used instead, or the session's event-standard alias for the key. A
        /// null key with no alias gives null.
        /// </summary>
        static string FinalTranslation(string translation, string key, string alias, SessionTranslationData session)
        {
            if (translation == null || translation == "")
            {
                LogMissingTranslation(key);
                translation = key;
                if (translation != null && translation.StartsWith("Custom.Event."))
                {
                    translation = translation.Substring("Custom.Event.".Length);
                }

                if (alias != null)
                {
                    translation = alias;

                    if (session != null)
                    {
                        string eventIDAlias = alias;
                        string eventStandard = null;
                        if (session.TryGetEventStandardsAlias(key, ref eventIDAlias, ref eventStandard))
                        {
                            translation = eventIDAlias;
                        }
                    }
                 }
            }
            else if (session != null && session.LookupLanguage.TwoLetterISOLanguageName == "zu" // "fix pseudo string"
                || Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "zu")
            {
                // Hits get a "!" prefix when the session language or the UI culture is the "zu"
                // pseudo-culture. && binds tighter than ||, so the UI-culture test works on its
                // own and applies even without a session. Fallback keys get no mark, so
                // untranslated text has no "!".
                translation = "!" + translation;
            }

            return translation;
        }

        /// <summary>
        /// Turning logging off also empties the set of collected keys.
        /// </summary>
        public static bool EnableLogMissingTranslation
        {
            get
            {
                return enableLogMissingTranslation;
            }
            set
            {
                enableLogMissingTranslation = value;
                if (!enableLogMissingTranslation)
                {
                    missingTranslation.Clear();
                }
            }
        }

        /// <summary>
        /// Records a missed key only while logging is on. Null, empty and one-character keys are
        /// skipped, as are numbers parsed in the current culture and misses whose call stack
        /// contains "SapsCommonResourcesBridge". Capturing the stack trace adds cost to every
        /// logged miss.
        /// </summary>
        static void LogMissingTranslation(string key)
        {
            if (EnableLogMissingTranslation && key != null)
            {
                double d = 0;
                if (key == "" || double.TryParse(key, out d)) return;

                string stackTrace = Environment.StackTrace;
                if (stackTrace.Contains("SapsCommonResourcesBridge")) return;
                if (key.Length == 1) return;

                missingTranslation.Add(key);
            }
        }

        /// <summary>
        /// Returns the live set, not a copy, so it grows with later misses and is emptied when
        /// logging is turned off.
        /// </summary>
        public static HashSet<string> GetMissingTranslation()
        {
            return missingTranslation;
        }

        public static string ReverseLookupDrug(string drugDisplayName, CultureInfo culture = null)
        {
            return ReverseLookup(drugResources, drugDisplayName, culture);
        }


        /// <summary>
        /// Returns the first resource key whose value text equals value exactly, with case
        /// counting, or null if there is none. The invariant culture is used by default.
        /// </summary>
        public static string ReverseLookup(List<ZalrevelResourceManager> resources, string value, CultureInfo culture = null)
        {
            if (culture == null) culture = CultureInfo.InvariantCulture;

            foreach (var rs in resources)
            {
                var rm = rs.Manager;
                // createIfNotExists and tryParents are false, so only a set already loaded for
                // exactly this culture is searched. A manager with no such set loaded is skipped.
                ResourceSet resourceSet = rm.GetResourceSet(culture, false, false);
                if (resourceSet != null)
                {
                    System.Collections.IDictionaryEnumerator enumerator = resourceSet.GetEnumerator();

                    while (enumerator.MoveNext())
                    {
                        if (enumerator.Value.ToString() == value)
                        {
                            return enumerator.Key.ToString();
                        }
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Sorts argument pairs by descending key length, and keys of equal length in descending
        /// order. Compare names its parameters y, x, which turns the usual ascending comparison
        /// around. For example, "Value_Unit" sorts before "Value".
        /// </summary>
        class LengthComparer : IComparer<Tuple<string, string>>
        {
            public int Compare(Tuple<string, string> y, Tuple<string, string> x)
            {
                int result = x.Item1.Length.CompareTo(y.Item1.Length);

                if (result == 0)
                {
                    return x.Item1.CompareTo(y.Item1);
                }
                else
                {
                    return result;
                }
            }
        }

    }
}
