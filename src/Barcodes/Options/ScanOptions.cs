/*
 * Holds one set of scan settings as plain fields: boolean switches, a Rectangle region, an object
 * tag, three integers and a Hashtable of extra values, each read and written through a matching
 * Get/Set pair with no checks or side effects. The parameterless constructor sets the defaults
 * that are not false or zero, and the copying constructor runs it first and then overwrites every
 * field from another instance, so a copy starts out equal to its source. The copy is shallow for
 * the tag and the Hashtable, which stay shared between the source and the copy. Nothing here reads
 * the settings; their effect depends entirely on the code that consumes an instance.
 */
using System; using System.Runtime.InteropServices;
using System.Collections;
using System.Drawing;

namespace Barcodes.Options
{
	/// <summary>
	/// Every setter stores its argument as given, so any bool, any int including zero or negative,
	/// a null tag and a null Hashtable are all accepted; a caller that needs a range must check it
	/// before calling.
	/// </summary>
	internal class ScanOptions
	{
		/// <summary>
		/// Threshold is the only field that is not private, so it can be changed directly or
		/// through SetThreshold, and both touch the same storage. Fields that no constructor sets
		/// keep the language defaults: false for the bools, an empty Rectangle at 0,0 with zero
		/// size for region, and null for tag.
		/// </summary>
		private bool useHorizontalScan; private bool useVerticalScan; private bool useDiagonalScan; private bool tryHarder; private bool useInvertedImage; private bool allowRotation; private bool allowMirroring; private bool enableDownscale; private bool enableSmoothing; private bool reportLocations; private bool pureBarcode; private bool skipBorders; private bool allowUpsideDown; private bool checkChecksum; private bool returnPartial; private bool stripWhitespace; private bool useAdaptiveThreshold; private bool enableCache; private bool validateLength; private bool enableLogging; private bool preferQr; private bool includeTiming; private bool looseMatching; private bool keepDuplicates; private bool enablePreview; private bool useLegacyMode; private bool confirmResult; private bool flipResult; private bool markFallback; private bool showOverlay; private bool showCaption; private bool trimQuietZone; private bool useFastPath; private System.Drawing.Rectangle region; private object tag; private int maxThreads; private int minRunLength;internal int Threshold; private System.Collections.Hashtable extraSettings;
		/// <summary>
		/// Only showOverlay is switched on by default; every other switch stays false.
		/// </summary>
		internal ScanOptions() {
			showOverlay = true;
			// maxThreads starts at 5, minRunLength at 1 and Threshold at 128; these are only
			// starting values, and no later setter enforces any range on them.
			maxThreads = 5;
			minRunLength = 1;
			Threshold = 128;
			// Extra settings start as null rather than as an empty Hashtable, so code that reads
			// GetExtraSettings must handle null before looking up keys.
			SetExtraSettings(null);
		}
		/// <summary>
		/// Chaining to this() applies the defaults first, and each line below then overwrites one
		/// field, so all fields end up equal to the source. A null source throws
		/// NullReferenceException at the first accessor call, after the defaults have run.
		/// </summary>
		internal ScanOptions(ScanOptions options) : this()
		{
			SetUseHorizontalScan(options.GetUseHorizontalScan());
			SetUseVerticalScan(options.GetUseVerticalScan());
			SetUseDiagonalScan(options.GetUseDiagonalScan());
			SetTryHarder(options.GetTryHarder());
			SetUseInvertedImage(options.GetUseInvertedImage());
			SetAllowRotation(options.GetAllowRotation());
			SetAllowMirroring(options.GetAllowMirroring());
			SetEnableDownscale(options.GetEnableDownscale());
			SetEnableSmoothing(options.GetEnableSmoothing());
			SetReportLocations(options.GetReportLocations());
			// Reads the other instance's private field directly, which C# allows inside the same
			// class; the result is the same as calling GetPureBarcode.
			pureBarcode = options.pureBarcode;
			SetSkipBorders(options.GetSkipBorders());
			SetAllowUpsideDown(options.GetAllowUpsideDown());
			SetCheckChecksum(options.GetCheckChecksum());
			SetReturnPartial(options.GetReturnPartial());
			SetStripWhitespace(options.GetStripWhitespace());
			SetUseAdaptiveThreshold(options.GetUseAdaptiveThreshold());
			SetEnableCache(options.GetEnableCache());
			SetValidateLength(options.GetValidateLength());
			SetEnableLogging(options.GetEnableLogging());
			SetPreferQr(options.GetPreferQr());
			SetIncludeTiming(options.GetIncludeTiming());
			SetLooseMatching(options.GetLooseMatching());
			SetKeepDuplicates(options.GetKeepDuplicates());
			SetEnablePreview(options.GetEnablePreview());
			SetUseLegacyMode(options.GetUseLegacyMode());
			SetConfirmResult(options.GetConfirmResult());
			SetFlipResult(options.GetFlipResult());
			SetMarkFallback(options.GetMarkFallback());
			SetShowOverlay(options.GetShowOverlay());
			SetShowCaption(options.GetShowCaption());
			SetTrimQuietZone(options.GetTrimQuietZone());
			SetUseFastPath(options.GetUseFastPath());
			// Rectangle is a value type, so the region is copied, and a later change to either
			// instance's region does not affect the other.
			SetRegion(options.GetRegion());
			// The tag object is not cloned: both instances refer to the same object, so a change
			// made to it through one instance shows through the other.
			SetTag(options.GetTag());
			SetMaxThreads(options.GetMaxThreads());
			SetMinRunLength(options.GetMinRunLength());
			SetThreshold(options.GetThreshold());
			// The Hashtable reference is shared in the same way, so adding or removing entries
			// through either instance changes both; a null source table stays null.
			SetExtraSettings(options.GetExtraSettings());
		}
		/// <summary>
		/// Each Get/Set pair from here on only reads or writes its own field, with no validation,
		/// events or effects on other fields, so setters can be called in any order.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetUseVerticalScan() {
			return useVerticalScan;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetUseVerticalScan(bool value) {
			useVerticalScan = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetUseDiagonalScan() {
			return useDiagonalScan;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetUseDiagonalScan(bool value) {
			useDiagonalScan = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetTryHarder() {
			return tryHarder;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetTryHarder(bool value) {
			tryHarder = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetUseInvertedImage() {
			return useInvertedImage;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetUseInvertedImage(bool value) {
			useInvertedImage = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetAllowRotation() {
			return allowRotation;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetAllowRotation(bool value) {
			allowRotation = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetAllowMirroring() {
			return allowMirroring;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetAllowMirroring(bool value) {
			allowMirroring = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetEnableDownscale() {
			return enableDownscale;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetEnableDownscale(bool value) {
			enableDownscale = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetEnableSmoothing() {
			return enableSmoothing;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetEnableSmoothing(bool value) {
			enableSmoothing = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetReportLocations() {
			return reportLocations;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetReportLocations(bool value) {
			reportLocations = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetPureBarcode() {
			return pureBarcode;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetPureBarcode(bool value) {
			pureBarcode = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetSkipBorders() {
			return skipBorders;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetSkipBorders(bool value) {
			skipBorders = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetAllowUpsideDown() {
			return allowUpsideDown;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetAllowUpsideDown(bool value) {
			allowUpsideDown = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetCheckChecksum() {
			return checkChecksum;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetCheckChecksum(bool value) {
			checkChecksum = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetReturnPartial() {
			return returnPartial;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetReturnPartial(bool value) {
			returnPartial = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetStripWhitespace() {
			return stripWhitespace;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetStripWhitespace(bool value) {
			stripWhitespace = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetUseAdaptiveThreshold() {
			return useAdaptiveThreshold;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetUseAdaptiveThreshold(bool value) {
			useAdaptiveThreshold = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetEnableCache() {
			return enableCache;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetEnableCache(bool value) {
			enableCache = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetValidateLength() {
			return validateLength;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetValidateLength(bool value) {
			validateLength = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetEnableLogging() {
			return enableLogging;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetEnableLogging(bool value) {
			enableLogging = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetPreferQr() {
			return preferQr;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetPreferQr(bool value) {
			preferQr = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetIncludeTiming() {
			return includeTiming;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetIncludeTiming(bool value) {
			includeTiming = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetLooseMatching() {
			return looseMatching;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetLooseMatching(bool value) {
			looseMatching = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetKeepDuplicates() {
			return keepDuplicates;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetKeepDuplicates(bool value) {
			keepDuplicates = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetUseHorizontalScan() {
			return useHorizontalScan;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetUseHorizontalScan(bool value) {
			useHorizontalScan = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetEnablePreview() {
			return enablePreview;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetEnablePreview(bool value) {
			enablePreview = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetUseLegacyMode() {
			return useLegacyMode;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetUseLegacyMode(bool value) {
			useLegacyMode = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetConfirmResult() {
			return confirmResult;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetConfirmResult(bool value) {
			confirmResult = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetFlipResult() {
			return flipResult;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetFlipResult(bool value) {
			flipResult = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetMarkFallback() {
			return markFallback;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetMarkFallback(bool value) {
			markFallback = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetShowOverlay() {
			return showOverlay;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetShowOverlay(bool value) {
			showOverlay = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetShowCaption() {
			return showCaption;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetShowCaption(bool value) {
			showCaption = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetTrimQuietZone() {
			return trimQuietZone;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetTrimQuietZone(bool value) {
			trimQuietZone = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool GetUseFastPath() {
			return useFastPath;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetUseFastPath(bool value) {
			useFastPath = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal System.Drawing.Rectangle GetRegion() {
			return region;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetRegion(System.Drawing.Rectangle value) {
			region = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal object GetTag() {
			return tag;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetTag(object value) {
			tag = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int GetMaxThreads() {
			return maxThreads;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetMaxThreads(int value) {
			maxThreads = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int GetMinRunLength() {
			return minRunLength;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetMinRunLength(int value) {
			minRunLength = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int GetThreshold() {
			return Threshold;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetThreshold(int value) {
			Threshold = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal System.Collections.Hashtable GetExtraSettings() {
			return extraSettings;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetExtraSettings(System.Collections.Hashtable value) {
			extraSettings = value;
		}
	}
}
