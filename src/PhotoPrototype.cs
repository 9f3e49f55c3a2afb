/*
 * Holds the configuration and bookkeeping around a staged camera capture. It defines isolation
 * modes that stop the capture pipeline at a chosen stage, one-time migrations for saved defaults,
 * a text audit of candidate camera placements, and a record the capture fills in when it ends. It
 * also has a queue that delays destroying temporary cameras, custom passes and render textures.
 * PhotoCaptureIsolation.Initialize reads the config once into static properties, which its
 * predicates then combine with a mode. PhotoNativeCleanupQueue needs Tick called with the current
 * frame to release held items, and Flush to release them all at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
/// <summary>
/// DiagnosticOnly is true for every value except Normal, so each of these stage names selects a
/// non-publishing run.
/// </summary>
internal enum PhotoIsolationMode
{
    Normal,
    PlacementOnly,
    LegacyRenderOnly,
    SceneBuildOnly,
    ScanRenderOnly,
    GpuMasksOnly,
    ClassMaskOnly,
    VisibleMaskOnly,
    SnapshotOnly
}

/// <summary>
/// Read into PhotoCaptureIsolation.CleanupMode; the delay length used with the delay values comes
/// from CleanupDelayFrames.
/// </summary>
internal enum PhotoNativeCleanupMode
{
    Immediate,
    DelayCameraPass,
    DelayCameraPassAndTarget
}

/// <summary>
/// Error and PlacementAudit start as empty strings and keep them until Finish overwrites them with
/// whatever is passed. ZeroVisibleTestProbeFired is set on its own, outside Finish.
/// </summary>
internal sealed class PhotoStagedCaptureOutcome
{
    internal bool Finished;
    internal bool Success;
    internal CaptureResult Result;
    internal string Error = "";
    internal string PlacementAudit = "";
    internal bool ZeroVisibleTestProbeFired;
    internal void Finish(bool success, CaptureResult result, string error, string audit)
    { Finished=true; Success=success; Result=result; Error=error; PlacementAudit=audit; }
}

internal static class PhotoAutomaticSpawnDelayDefaults
{
    internal const float Seconds = 5f;
    internal const float PreviousSeconds = 2f;
    internal const int PresetRevision = 1;
    /// <summary>
    /// Migrates only an untouched old default: the revision must be below 1 and the value exactly 2
    /// seconds. For example, revision 0 with 2 gives true, revision 0 with 3 gives false so the
    /// user's edit is kept, and revision 1 gives false. An exact float compare is sound here
    /// because 2 is exactly representable.
    /// </summary>
    internal static bool ShouldMigrate(int savedRevision, float savedSeconds)
    { return savedRevision < PresetRevision && savedSeconds == PreviousSeconds; }
}

/// <summary>
/// Builds one text report for a single placement search. Tested counts every Candidate call and
/// Valid counts the accepted ones. Rejections are tallied per reason string, so identical reasons
/// accumulate in one entry.
/// </summary>
internal sealed class PhotoCameraPlacementAudit
{
    private readonly StringBuilder _lines=new StringBuilder(8192);
    private readonly Dictionary<string,int> _rejections=new Dictionary<string,int>();
    internal int Tested{get;private set;} internal int Valid{get;private set;} internal bool Selected{get;private set;}
    internal PhotoCameraPlacementAudit(EnemyAI target)
    { _lines.AppendLine("Threat Detection Computer v0.1.10c - strict interior camera placement audit"); _lines.AppendLine("Generated UTC: "+DateTime.UtcNow.ToString("O")); _lines.AppendLine("Target: "+(target!=null?target.name:"null")+" position="+(target!=null?target.transform.position.ToString("F3"):"N/A")); _lines.AppendLine("StrictInterior=True; NO outside or unconstrained fallback is permitted."); }
    internal void Note(string message) { _lines.AppendLine(message); }
    internal void Candidate(int index,Vector3 proposed,PhotoInteriorValidator.CandidateCheck check,float score,int visible)
    {
        // For a reason not seen before, TryGetValue leaves count at 0, so its first rejection
        // stores 1. Three rejections with the same reason end as reason=3.
        Tested++; if(check.Accepted) Valid++; else { int count; _rejections.TryGetValue(check.Reason,out count); _rejections[check.Reason]=count+1; }
        // The visible count is printed against a fixed denominator of 5. The detail suffix is
        // added only when the check carries a non-empty note.
        _lines.AppendLine("Candidate "+index.ToString("D2")+" proposal="+proposed.ToString("F3")+" navFloor="+(check.FloorFound?check.Floor.ToString("F3"):"n/a")+" eye="+(check.EyeSet?check.Eye.ToString("F3"):"n/a")+" horizontalSnap="+check.HorizontalSnap.ToString("F3")+" verticalSnap="+check.VerticalSnap.ToString("F3")+" eyeHeight="+check.EyeHeight.ToString("F2")+" floorGap="+check.FloorGap.ToString("F3")+" path="+check.PathStatus+" pathLength="+check.PathLength.ToString("F2")+" visible="+visible+"/5 score="+score.ToString("F2")+" result="+(check.Accepted?"ACCEPT":check.Reason)+(check.Note.Length>0?" detail="+check.Note:""));
    }
    /// <summary>
    /// Marks the search as having a selection, then appends the shared summary, the same as Fail
    /// does for the no-camera case.
    /// </summary>
    internal void Finish(Vector3 camera,Vector3 navFloor,float score,int visible)
    { Selected=true; _lines.AppendLine("SELECTED eye="+camera.ToString("F3")+" floor="+navFloor.ToString("F3")+" score="+score.ToString("F2")+" visible="+visible+"/5"); Summary(); }
    internal void Fail(string reason) { _lines.AppendLine("NO VALID CAMERA: "+reason); Summary(); }
    /// <summary>
    /// Rejected is derived rather than counted: 12 tested with 4 valid prints rejected=8. The
    /// per-reason lines that follow should sum to that figure.
    /// </summary>
    private void Summary()
    { _lines.AppendLine("Total positions evaluated="+Tested+" verified="+Valid+" rejected="+(Tested-Valid)); foreach(KeyValuePair<string,int> pair in _rejections) _lines.AppendLine("  "+pair.Key+"="+pair.Value); }
    public override string ToString() { return _lines.ToString(); }
}

internal static class PhotoCaptureDefaults
{
    internal const int Width=294,Height=180;
    internal const int ResolutionPresetRevision=2;
    internal static bool IsPreviousStandardResolution(int width,int height) {return (width==784&&height==480)||(width==640&&height==480)||(width==320&&height==240);}
    /// <summary>
    /// Both conditions must hold. A revision below 2 with 640x480 migrates, while a custom 800x600,
    /// or any size once the revision is 2, is kept.
    /// </summary>
    internal static bool ShouldMigrateResolution(int revision,int width,int height) {return revision<ResolutionPresetRevision&&IsPreviousStandardResolution(width,height);}
}
internal static class PhotoCaptureIsolation
{
    internal static PhotoIsolationMode Mode{get;private set;}=PhotoIsolationMode.Normal;
    // Immediate keeps the original cleanup lifecycle; the delay modes defer destruction of the disabled
    // temporary camera/custom pass, and optionally the render target as well.
    internal static PhotoNativeCleanupMode CleanupMode{get;private set;}=PhotoNativeCleanupMode.Immediate;
    internal static int CleanupDelayFrames{get;private set;}=90;
    internal static bool DiagnosticOnly {get{return Mode!=PhotoIsolationMode.Normal;}}
    internal static bool SkipAlternateLegacyRecaptureDiagnostic{get;private set;}
    internal static bool SingleSafeViewDiagnostic{get;private set;}
    internal static bool FinalViewLegacyReferenceDiagnostic{get;private set;}
    // The final-view path is the default Normal behavior; all diagnostic modes remain independent.
    internal static bool ExperimentalNormalFinalViewLegacyReference{get;private set;}
    /// <summary>
    /// Normal always gets 3 attempts. A diagnostic mode drops to 1 only when
    /// DiagnosticSingleSafeView is set, so ScanRenderOnly with the flag off still gets 3.
    /// </summary>
    internal static int MaxViewAttempts(PhotoIsolationMode mode) {return mode==PhotoIsolationMode.Normal||!SingleSafeViewDiagnostic?3:1;}
    // Normal always re-renders the verified alternate viewpoint. Diagnostic skipping alone
    // suppresses only the comparison image, never any earlier-stage decision.
    internal static bool ShouldRenderAlternateLegacy(PhotoIsolationMode mode){return mode==PhotoIsolationMode.Normal ||!SkipAlternateLegacyRecaptureDiagnostic;}
    /// <summary>
    /// In Normal this follows only the experimental flag. Diagnostic modes need the diagnostic flag
    /// and must not be PlacementOnly, LegacyRenderOnly or SceneBuildOnly.
    /// </summary>
    internal static bool UseFinalViewLegacyReference(PhotoIsolationMode mode){return mode==PhotoIsolationMode.Normal
        ? ExperimentalNormalFinalViewLegacyReference
        : FinalViewLegacyReferenceDiagnostic &&
            mode!=PhotoIsolationMode.PlacementOnly && mode!=PhotoIsolationMode.LegacyRenderOnly
             && mode!=PhotoIsolationMode.SceneBuildOnly;}
    /// <summary>
    /// Only the two single-mask modes narrow the cutoff; Normal and every other mode map to Both.
    /// </summary>
    internal static PhotoDiagnosticMaskCutoff MaskCutoff(PhotoIsolationMode mode)
    {
        if(mode==PhotoIsolationMode.VisibleMaskOnly)return PhotoDiagnosticMaskCutoff.VisibleOnly;
        if(mode==PhotoIsolationMode.ClassMaskOnly)return PhotoDiagnosticMaskCutoff.ClassOnly;
        return PhotoDiagnosticMaskCutoff.Both;
    }
    /// <summary>
    /// The three GPU-mask modes skip the physics reference; every other mode, Normal included,
    /// keeps it.
    /// </summary>
    internal static bool IncludePhysicsReference(PhotoIsolationMode mode)
    {return mode!=PhotoIsolationMode.GpuMasksOnly && mode!=PhotoIsolationMode.ClassMaskOnly
            && mode!=PhotoIsolationMode.VisibleMaskOnly;}
    /// <summary>
    /// Order matters here. Mode is read and possibly forced back to Normal, and the final-view flag
    /// is migrated before it is copied into its property. The startup log at the end reports the
    /// values after both steps.
    /// </summary>
    internal static void Initialize(ConfigFile config,ManualLogSource log)
    {
        Mode=config.Bind<PhotoIsolationMode>("CaptureIsolation","Mode",PhotoIsolationMode.Normal,
            "i25 controlled diagnostics; Normal=full photography with final-view legacy render by default; PlacementOnly=only strict camera planning; LegacyRenderOnly=HDRP camera + legacy readback; SceneBuildOnly=collect geometry/build proxies; ScanRenderOnly=also render synthetic green scene; GpuMasksOnly=also render class/visible masks without physics; ClassMaskOnly=stop after first class-color HDRP mask; VisibleMaskOnly=stop after the visible-monster mask; SnapshotOnly=complete HDRP snapshot, all masks and physics; no CPU raster worker. All non-Normal modes NEVER deliver an image or trigger the alarm. Restart between tests.").Value;
        // When investigations are disabled, any non-Normal mode is replaced in memory and a
        // warning is logged. The saved config value is left as it is.
        if(!ThreatComputerReleaseProfile.InvestigationsEnabled && Mode!=PhotoIsolationMode.Normal){log.LogWarning("[Release] Nonpublishing CaptureIsolation.Mode overridden by Normal for release. Set Release.EnableLegacyInvestigations=true to run deliberate capture experiments.");Mode=PhotoIsolationMode.Normal;}
        SkipAlternateLegacyRecaptureDiagnostic=config.Bind<bool>("CaptureIsolation","DiagnosticSkipAlternateLegacyRecapture",false,"Non-Normal modes ONLY: skip the second legacy HDRP reference render when a verified alternate view succeeds. This comparison-only image is not published. Normal always recaptures at the alternate view.").Value;
        SingleSafeViewDiagnostic=config.Bind<bool>("CaptureIsolation","DiagnosticSingleSafeView",false,"Non-Normal modes ONLY: attempt strict geometry validation at the initially selected camera view. Do not try alternate camera viewpoints. Failed initial geometry checks fail closed. Normal always retains all verified alternate-view retries.").Value;
        FinalViewLegacyReferenceDiagnostic=config.Bind<bool>("CaptureIsolation","DiagnosticFinalViewLegacyReference",false,"i23 diagnostic-only experiment: validate the scene viewpoint FIRST, then render exactly ONE legacy HDRP reference at the selected safe viewpoint. If all views fail, render one fallback legacy reference at the original viewpoint. No photograph is published. Has no effect on Normal or earlier-stage modes. Prefer testing alone with DiagnosticSkipAlternateLegacyRecapture=false.").Value;
        var finalViewDefault=config.Bind<bool>("CaptureIsolation","ExperimentalNormalFinalViewLegacyReference",true,"i25 DEFAULT ON: in Normal mode validate a camera viewpoint first, then render ONE aligned original-scene legacy reference. False restores the original multiple-legacy-render order. Keeps all three strict camera-view attempts, both GPU masks, the mandatory physics leak checks, and ordinary printing/alarm behavior. Diagnostic modes are independent. Restart after switching.");
        var migration=config.Bind<int>("CaptureIsolation","CaptureDefaultsPresetRevision",0,"Internal i25 one-time migration marker for previous default capture flags.");
        // Runs once. It switches pixelation off if it was on and switches the final-view flag on
        // if it was off, then sets the marker to 1. Later user changes to either flag therefore
        // survive restarts.
        if(migration.Value<1)
        {
            var oldPixelation=config.Bind<bool>("Photography","PixelateMonsterSilhouette",false,"Optional inward-only monster pixelation; default OFF in i25.");
            bool wasPixelated=oldPixelation.Value;
            bool turnFinalViewOn=!finalViewDefault.Value;
            if(wasPixelated)oldPixelation.Value=false;
            if(turnFinalViewOn)finalViewDefault.Value=true;
            migration.Value=1;
            log.LogInfo("[CaptureDefaults] i25 one-time migration: pixelationOff="+wasPixelated+" finalViewOn="+turnFinalViewOn+"; both flags remain user-configurable after this upgrade.");
        }
        // Assigned after the migration block so a freshly migrated true takes effect in this same
        // session.
        ExperimentalNormalFinalViewLegacyReference=finalViewDefault.Value;
        CleanupMode=config.Bind<PhotoNativeCleanupMode>("CaptureIsolation","NativeCleanupMode",PhotoNativeCleanupMode.Immediate,
            "Immediate=i19 lifecycle. DelayCameraPass=defer destruction of the disabled temporary camera/CustomPass only; DelayCameraPassAndTarget=also defer temporary RenderTexture release. EXPERIMENTAL; restart between tests.").Value;
        // AcceptableValueRange limits the configured delay to 1 through 240 frames.
        CleanupDelayFrames=config.Bind<int>("CaptureIsolation","NativeCleanupDelayFrames",90,new ConfigDescription("Frames to hold disabled temporary native resources before cleanup. On round exit, all held resources are immediately disposed.",new AcceptableValueRange<int>(1,240))).Value;
        // The skip and single-view flags are logged ANDed with DiagnosticOnly because Normal
        // ignores them in the predicates above.
        log.LogInfo("[CaptureIsolation] v0.1.12i25 mode="+Mode+" cleanup="+CleanupMode+" delayFrames="+CleanupDelayFrames+" diagnosticNoPresentation="+DiagnosticOnly+" skipAlternateLegacy="+(DiagnosticOnly && SkipAlternateLegacyRecaptureDiagnostic)+" singleSafeView="+(DiagnosticOnly && SingleSafeViewDiagnostic)+" finalViewLegacy="+UseFinalViewLegacyReference(Mode)+" experimentalNormalFinalView="+ExperimentalNormalFinalViewLegacyReference+" maxViewAttempts="+MaxViewAttempts(Mode)+" maskCutoff="+MaskCutoff(Mode)+"; Normal occlusion guards retained.");
        if(Mode==PhotoIsolationMode.Normal && ExperimentalNormalFinalViewLegacyReference)
            log.LogInfo("[FinalViewLegacy] i25 DEFAULT NORMAL path ENABLED; strict 3-view validation, both GPU masks, physics reference and fail-closed publishing retained. Original rendering order remains available with ExperimentalNormalFinalViewLegacyReference=false.");
    }
}

/// <summary>
/// Static list of deferred cleanups, holding at most two entries. Adding a third first flushes
/// everything already held.
/// </summary>
internal static class PhotoNativeCleanupQueue
{
    private sealed class Pending
    {
        internal GameObject CameraObject;
        internal PhotoMonsterPassSession Monster;
        internal RenderTexture Target;
        internal int DueFrame;
        internal long EnqueuedTicks;
    }
    private static readonly List<Pending> Held=new List<Pending>();
    private static ManualLogSource _log;
    /// <summary>
    /// Flushing before the logger is replaced disposes anything still held from earlier, logged
    /// through the previous logger if one was set.
    /// </summary>
    internal static void Initialize(ManualLogSource log){Flush("startup");_log=log;}
    internal static bool TryHold(GameObject cameraObject,PhotoMonsterPassSession monster,RenderTexture target,int delayFrames)
    {
        // A false result means nothing was held, and the caller is left to clean up immediately.
        if(cameraObject==null || delayFrames<1) return false;
        if(Held.Count>=2) Flush("bounded-capacity");
        // DueFrame example: queued at frame 1000 with a delay of 90, the item is released by the
        // first Tick whose frame is 1090 or later.
        var pending=new Pending{CameraObject=cameraObject,Monster=monster,Target=target,DueFrame=Time.frameCount+delayFrames,EnqueuedTicks=Stopwatch.GetTimestamp()};
        // Add is the last step, so a throw from suspending the pass or deactivating the camera
        // leaves the item out of the list. The method then returns false for an immediate cleanup.
        try
        {
            monster?.SuspendForDeferredCleanup();
            cameraObject.SetActive(false);
            Held.Add(pending);
        }
        catch(Exception e){ Held.Remove(pending); _log?.LogWarning("[CaptureIsolation] Could not defer cleanup; immediate fallback: "+e.GetType().Name); return false; }
        PhotoCaptureProfiler.Event("native-cleanup-queued");
        PhotoFrameStallMonitor.Mark("native-cleanup-held");
        _log?.LogInfo("[CaptureIsolation] Native cleanup HELD frame="+Time.frameCount+" due="+pending.DueFrame+" withTarget="+(target!=null)+" heldCount="+Held.Count);
        return true;
    }
    internal static void Tick(int frame)
    {
        // Iterates backwards so RemoveAt does not shift entries that have not been visited yet.
        for(int i=Held.Count-1;i>=0;i--)
            if(frame>=Held[i].DueFrame){ Pending p=Held[i]; Held.RemoveAt(i); Dispose(p,"scheduled");}
    }
    internal static void Flush(string reason)
    { for(int i=Held.Count-1;i>=0;i--){Pending p=Held[i];Held.RemoveAt(i);Dispose(p,reason);} }
    /// <summary>
    /// Releases in order: the custom pass, then the render texture, then the camera object. Each
    /// step has its own try, so one failure does not skip the rest. heldMs runs from enqueue to the
    /// start of release, and releaseCallMs covers only these three calls.
    /// </summary>
    private static void Dispose(Pending item,string reason)
    {
        long before=Stopwatch.GetTimestamp();
        PhotoFrameStallMonitor.Mark("native-cleanup-release:"+reason);
        try{using(PhotoSnapshotStageTrace.Measure("Cleanup.DeferredCustomPassDispose")) item.Monster?.Dispose();}catch(Exception e){ if(_log!=null) _log.LogWarning("[CaptureIsolation] CustomPass cleanup failed: "+e.GetType().Name); }
        try{using(PhotoSnapshotStageTrace.Measure("Cleanup.DeferredTargetRelease")) if(item.Target!=null) RenderTexture.ReleaseTemporary(item.Target);}catch(Exception e){ if(_log!=null) _log.LogWarning("[CaptureIsolation] RenderTexture cleanup failed: "+e.GetType().Name); }
        try{using(PhotoSnapshotStageTrace.Measure("Cleanup.DeferredCameraDestroy")) if(item.CameraObject!=null) UnityEngine.Object.Destroy(item.CameraObject);}catch(Exception e){ if(_log!=null) _log.LogWarning("[CaptureIsolation] Camera cleanup failed: "+e.GetType().Name); }
        _log?.LogInfo("[CaptureIsolation] Native cleanup RELEASED reason="+reason+" heldMs="+(1000.0*(before-item.EnqueuedTicks)/Stopwatch.Frequency).ToString("F1")+" releaseCallMs="+(1000.0*(Stopwatch.GetTimestamp()-before)/Stopwatch.Frequency).ToString("F2"));
        PhotoFrameStallMonitor.Mark("native-cleanup-released:"+reason);
        // Marks the stall monitor idle only when no capture is active, so a release that overlaps
        // a live capture does not hide it.
        if(PhotoFrameStallMonitor.ActiveCaptureId==0) PhotoFrameStallMonitor.Mark("idle");
    }
}
}
