/*
 * Reads the Windows location service through GeoCoordinateWatcher in two ways: a blocking one-shot
 * poll (GetLocation or GetLocation2) that writes latitude, longitude and horizontal accuracy
 * through pointers, or continuous tracking (StartLocationAsync) whose static event handlers log
 * positions and check a geofence. Each poll uses a private watcher and leaves its outcome in
 * fields read by IsTimeOut, IsDenied and GetSpendTime. Tracking keeps one watcher in m_watcher and
 * shares static state across all instances: the settings object from SetSettings, the two logs,
 * and the position-changed flag that GetLocation2 also uses. Call SetSettings before
 * StartLocationAsync, because the tracking handler reads s_Setting directly.
 */
#region

using System;
using System.Device.Location;
using System.Diagnostics;
using System.Threading;

using TDLoc.Log;
using TDLoc.Setting;

#endregion

internal class CTDLocation : IDisposable
{
    /// <summary>
    /// Set by either position handler and cleared only by GetLocation2, so a poll and running
    /// tracking see each other's changes to it.
    /// </summary>
    protected static bool g_bPositionChangedFlg = false;
    /// <summary>
    /// Created by the first StartLocationAsync call and shared by every instance from then on.
    /// </summary>
    protected static CTDLoc_Log g_plogLocation = null;
    protected static CTDLoc_TempLog s_LogTemp = null;

    /// <summary>
    /// Polls run in two phases: m_nRetryCnt quick passes of m_nIntervalRetry ms, then m_nRetryCnt2
    /// slow passes of m_nIntervalRetry2 ms. With the defaults that is 20 × 10 ms + 50 × 500 ms,
    /// about 25.2 s of sleeping over 70 passes.
    /// </summary>
    protected int m_nRetryCnt;
    protected int m_nIntervalRetry;
    protected int m_nRetryCnt2;
    protected int m_nIntervalRetry2;
    /// <summary>
    /// Both flags are only ever set to true, by GetLocation, so a fresh instance is needed to start
    /// from false.
    /// </summary>
    protected bool m_bTimeOutFlg;
    protected bool m_bDenied;
    /// <summary>
    /// Elapsed time of the most recent GetLocation or GetLocation2 call, in milliseconds.
    /// </summary>
    protected int m_nSpend_ms;
    protected double m_dMovementThreshold;
    protected bool m_bHighAccuracy;
    protected GeoCoordinateWatcher m_watcher;
    protected static CTDLoc_Setting s_Setting;

    public CTDLocation()
    {
        m_nRetryCnt = 20;
        m_nRetryCnt2 = 50;
        m_nIntervalRetry = 10;
        m_nIntervalRetry2 = 500;
        m_bTimeOutFlg = false;
        m_bDenied = false;
        m_nSpend_ms = 0;
        m_watcher = null;
        m_bHighAccuracy = true;
        m_dMovementThreshold = 10;

        if (s_LogTemp == null)
        {
            s_LogTemp = new CTDLoc_TempLog();
        }
    }

    private void dispose_managed()
    {
        // Tracking is stopped and its handlers are detached before the watcher is disposed.
        this.StopLocationAsync();
        if (m_watcher != null) m_watcher.Dispose();
    }

    public void SetAccuracy(bool bHigh)
    {
        // Nothing happens when the value is unchanged. Otherwise a running tracker is rebuilt,
        // because a watcher's accuracy is fixed when it is constructed. The restart passes an
        // empty name, so the existing log keeps its name.
        if (m_bHighAccuracy != bHigh)
        {
            m_bHighAccuracy = bHigh;

            if (m_watcher != null)
            {
                StopLocationAsync();
                this.StartLocationAsync("");
            }
        }
    }

    public void SetMovementThreshold(double dbMT)
    {
        m_dMovementThreshold = dbMT;

        if (m_watcher != null)
        {
            // Unlike accuracy, the threshold can be changed on a live watcher, so it takes effect
            // without a restart.
            m_watcher.MovementThreshold = dbMT;
        }
    }

    public void SetSettings(CTDLoc_Setting Setting)
    {
        // The setting is static, so this replaces the configuration for every instance and for the
        // static handlers.
        s_Setting = Setting;

        this.SetAccuracy(s_Setting.IsHighAccuracy());
        this.SetMovementThreshold(s_Setting.GetMovementThreshold());
    }

    public void ResetSettings()
    {
        // Re-applies values from the object stored by SetSettings, so SetSettings must have been
        // called first.
        this.SetAccuracy(s_Setting.IsHighAccuracy());
        this.SetMovementThreshold(s_Setting.GetMovementThreshold());

        if (s_Setting.IsEnableMovementLog() == true)
        {
            s_LogTemp.Save("MSG: ResetSettings.");
        }
    }

    /// <summary>
    /// Blocking poll. It returns true once a known coordinate has been written through the
    /// pointers. On false, IsDenied or IsTimeOut tells why; if neither is set, the status came back
    /// Disabled.
    /// </summary>
    public unsafe bool GetLocation(bool bSuppressPermissionPrompt, double* dLatitude, double* dLongitude, double* dAccuracy)
    {
        bool bRet = false;
        var wait = false;

        var sw = new Stopwatch();

        sw.Start();

        // フラグ初期化
        wait = false;

        // Systemにアクセス権限があるかどうか
        var watcher = new GeoCoordinateWatcher();
        var count = 0;
        while ((count < m_nRetryCnt2 + m_nRetryCnt) && !wait)
        {
            // The prompt is shown unless suppressed. Each pass waits at most 10 ms for a start
            // before the status is checked.
            watcher.TryStart(!bSuppressPermissionPrompt, TimeSpan.FromMilliseconds(10));

            switch (watcher.Status)
            {
                case GeoPositionStatus.Ready:
                {
                    // キャッシュから位置情報の取得を行うため1回実施してみる。
                    var coordinate = watcher.Position.Location;
                    // A Ready status can still report an unknown location. In that case the loop
                    // keeps polling.
                    if (coordinate.IsUnknown != true)
                    {
                        *dLatitude = coordinate.Latitude;
                        *dLongitude = coordinate.Longitude;
                        *dAccuracy = coordinate.HorizontalAccuracy;

                        wait = true;
                        bRet = true;
                    }
                    else
                    {
                    }
                }
                    break;
                case GeoPositionStatus.Initializing:
                    break;
                case GeoPositionStatus.NoData:
                    break;
                case GeoPositionStatus.Disabled:
                    // Disabled ends the wait without a result, so it is counted as neither a
                    // timeout nor a success.
                    wait = true;
                    break;
                default:
                    break;
            }

            int nInterTime;
            if (count < m_nRetryCnt)
                nInterTime = m_nIntervalRetry;
            else
                nInterTime = m_nIntervalRetry2;

            // Even a successful pass sleeps its interval before leaving, so the reported time
            // includes that sleep.
            Thread.Sleep(nInterTime);
            count++;

            // n回チェックしたら終了
            if (count >= (m_nRetryCnt2 + m_nRetryCnt)) break;
            // 取得終了
            if (bRet) break;
        }

        // signalSystemへ通信できなかった場合
        if (bRet == false)
        {
            // アクセス権限が拒否されていた場合
            if (watcher.Permission == GeoPositionPermission.Denied)
            {
                // Permission is checked only after a failure, so a success never sets the denied
                // flag.
                m_bDenied = true;
            }
        }

        // 取得も無効判定もできなかった場合はタイムアウト
        if (wait == false)
        {
            // Reached when 70 passes ran with neither a fix nor a Disabled status.
            m_bTimeOutFlg = true;
        }

        watcher.Dispose();
        sw.Stop();

        m_nSpend_ms = ((int)sw.ElapsedMilliseconds);
        return bRet;
    }

    /// <summary>
    /// Event-driven poll. It waits for this watcher's first PositionChanged event, using the
    /// current accuracy and movement threshold. Unlike GetLocation, it sets neither the timeout
    /// flag nor the denied flag, so only the return value and GetSpendTime reflect this call.
    /// </summary>
    public unsafe bool GetLocation2(bool bSuppressPermissionPrompt, double* dLatitude, double* dLongitude, double* dAccuracy)
    {
        var bRet = false;

        var sw = new Stopwatch();

        sw.Start();

        // 取得精度の設定（既定はハイ精度）
        var eAc = GeoPositionAccuracy.High;

        if (!m_bHighAccuracy)
        {
            eAc = GeoPositionAccuracy.Default;
        }
        var watcher = new GeoCoordinateWatcher(eAc);
        watcher.MovementThreshold = m_dMovementThreshold;

        // The flag is cleared before the handler is attached, so only an event raised after this
        // point can end the wait.
        g_bPositionChangedFlg = false;
        watcher.PositionChanged += watcher_PositionChanged2;

        watcher.Start(!bSuppressPermissionPrompt);

        var count = 0;
        // Without this guard the do-while body would run once even when both retry counts are
        // zero.
        if (0 < m_nRetryCnt2 + m_nRetryCnt)
        {
            do
            {
                if (watcher.Status == GeoPositionStatus.Disabled)
                {
                    // Disabled gives up at once and returns false.
                    break;
                }

                // The tracking handler sets the flag too, so this watcher's own fix is needed as well.
                if (g_bPositionChangedFlg && !watcher.Position.Location.IsUnknown)
                {
                    *dLatitude = watcher.Position.Location.Latitude;
                    *dLongitude = watcher.Position.Location.Longitude;
                    *dAccuracy = watcher.Position.Location.HorizontalAccuracy;

                    // The handler may not have detached itself yet; that is done below.
                    watcher.Stop();
                    bRet = true;
                    break;
                }

                int nInterTime;
                if (count < m_nRetryCnt)
                    nInterTime = m_nIntervalRetry;
                else
                    nInterTime = m_nIntervalRetry2;

                // The counter is incremented in the loop condition, so up to 70 sleeps happen with
                // the defaults, 20 short ones and 50 long ones.
                Thread.Sleep(nInterTime);
            } while (++count < m_nRetryCnt2 + m_nRetryCnt);
        }

        // The handler is still attached if this watcher's event has not come, or came too late,
        // so it is removed whatever the flag says, and the watcher is released.
        watcher.PositionChanged -= watcher_PositionChanged2;
        watcher.Stop();
        watcher.Dispose();

        sw.Stop();

        m_nSpend_ms = ((int)sw.ElapsedMilliseconds);

        return bRet;
    }

    public void StopLocationAsync()
    {
        // Does nothing before StartLocationAsync has created a watcher. The watcher is stopped but
        // kept, so it can still be disposed later.
        if (m_watcher != null)
        {
            // イベントを登録していた場合は削除
            m_watcher.PositionChanged -= watcher_PositionChangedAsync;
            m_watcher.StatusChanged -= watcher_StatusChanged;
            m_watcher.Stop();
        }
    }

    public bool StartLocationAsync(string strFileName)
    {
        // Only the first call creates the log and applies a file name. Later calls keep that log
        // and ignore strFileName.
        if (g_plogLocation == null)
        {
            g_plogLocation = new CTDLoc_Log();

            if (strFileName != "")
                g_plogLocation.SetLogName(strFileName);
        }

        s_LogTemp.DeleteOldLog();

        // 取得精度の設定（既定はハイ精度）
        var eAc = GeoPositionAccuracy.High;

        if (!m_bHighAccuracy)
        {
            eAc = GeoPositionAccuracy.Default;
        }
        // Replaces any earlier watcher held in m_watcher.
        m_watcher = new GeoCoordinateWatcher(eAc);

        // 指定距離動いたら位置情報更新
        m_watcher.MovementThreshold = m_dMovementThreshold;

        // ステータス変更イベントハンドラ登録
        m_watcher.StatusChanged += watcher_StatusChanged;

        // 位置情報更新イベントハンドラ登録
        m_watcher.PositionChanged += watcher_PositionChangedAsync;

        // 開始
        m_watcher.Start();

        return true;
    }

    /// <summary>
    /// Needs StartLocationAsync to have created m_watcher. It logs and geofence-checks the
    /// watcher's current position only while the status is Ready.
    /// </summary>
    public void GetCurrentPos()
    {
        // 位置情報を取得していた場合
        if (m_watcher.Status == GeoPositionStatus.Ready)
        {
            if (g_plogLocation != null)
            {
                // ログ出力
                g_plogLocation.SaveData(
                    m_watcher.Position.Location.Latitude,
                    m_watcher.Position.Location.Longitude,
                    m_watcher.Position.Location.HorizontalAccuracy);
            }

            if (s_Setting != null)
            {
                if (s_Setting.IsEnableMovementLog() == true)
                {
                    s_LogTemp.Save("MSG: GetCurrentPos.");
                    s_LogTemp.SaveData(
                    m_watcher.Position.Location.Latitude,
                    m_watcher.Position.Location.Longitude,
                    m_watcher.Position.Location.HorizontalAccuracy);
                }

                if (s_Setting.IsGeoEnable() == true)
                {
                    // A false result from the area check is treated as leaving the allowed area.
                    if (s_Setting.CheckGeofenceArea(
                        m_watcher.Position.Location.Latitude,
                        m_watcher.Position.Location.Longitude,
                        m_watcher.Position.Location.HorizontalAccuracy) == false)
                    {
                        s_LogTemp.Save("MSG: GeoFence violation.");
                        CTDLocation.SetSignal_GeoFenceViolation();
                    }
                }
            }
        }

        // Old temporary logs are pruned on every call, whatever the watcher status.
        s_LogTemp.DeleteOldLog();
    }

    public bool IsTimeOut()
    {
        return m_bTimeOutFlg;
    }

    public bool IsDenied()
    {
        return m_bDenied;
    }

    public int GetSpendTime()
    {
        return m_nSpend_ms;
    }

    /// <summary>
    /// One-shot handler for GetLocation2. It raises the shared flag and detaches itself from the
    /// watcher that raised the event.
    /// </summary>
    public static void watcher_PositionChanged2(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
    {
        g_bPositionChangedFlg = true;
        // sender を GeoCoordinateWatcher にキャストする
        var watcher = (GeoCoordinateWatcher)sender;
        // イベントを削除
        watcher.PositionChanged -= watcher_PositionChanged2;
    }

    // 位置情報が変更された時の処理
    public static void watcher_PositionChangedAsync(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
    {
        // Only the first event after the flag was cleared goes to the main log. GetLocation2
        // clears the flag, so the event after a poll is logged again.
        if (!g_bPositionChangedFlg)
        {
            g_bPositionChangedFlg = true;

            // 緯度、経度、水平精度をログファイルに保存
            g_plogLocation.SaveData(
                e.Position.Location.Latitude,
                e.Position.Location.Longitude,
                e.Position.Location.HorizontalAccuracy);
        }

        if (s_Setting.IsEnableMovementLog() == true)
        {
            s_LogTemp.SaveData(
                e.Position.Location.Latitude,
                e.Position.Location.Longitude,
                e.Position.Location.HorizontalAccuracy);
        }

        if (s_Setting.IsGeoEnable() == true)
        {
            if (s_Setting.CheckGeofenceArea(
            e.Position.Location.Latitude,
            e.Position.Location.Longitude,
            e.Position.Location.HorizontalAccuracy) == false)
            {
                if (s_Setting.IsEnableMovementLog() == true)
                {
                    s_LogTemp.Save("MSG: GeoFence violation.");
                }
                // A violating position is written to the main log even when the first-event entry
                // has already been written.
                g_plogLocation.SaveData(
                    e.Position.Location.Latitude,
                    e.Position.Location.Longitude,
                    e.Position.Location.HorizontalAccuracy);

                CTDLocation.SetSignal_GeoFenceViolation();
            }
        }
    }

    public static void watcher_StatusChanged(object sender, GeoPositionStatusChangedEventArgs e)
    {
        // 結果の出力
        string msg;
        switch (e.Status)
        {
            case GeoPositionStatus.Ready:
                // 位置情報を取得できる (Wi-Fi スポットの補足数が足りないとタイムアウトする)
                msg = "Ready.";
                break;
            case GeoPositionStatus.Initializing:
                // 位置情報を取得している最中 (ここから Ready, NoData, Disabled に遷移する)
                msg = "Initializing.";
                break;
            case GeoPositionStatus.NoData:
                // Wi-Fi を OFF にする等すると NoData になる
                msg = "NoData.";
                break;
            case GeoPositionStatus.Disabled:
                // Permission が Denied のときや位置情報機能を切ったとき、機内モードで Wi-Fi を OFF にした時に Disabled になる
                msg = "Disabled.";
                break;
            default:
                msg = "Unknown.";
                break;
        }
        // Each status transition is recorded in the main log as one of the short texts above.
        g_plogLocation.SaveStatus(msg);
    }

    /// <summary>
    /// Opens a named system-wide event that something else must already have created, and sets it.
    /// Returns false when the event does not exist or access to it is refused.
    /// </summary>
    public static bool SetSignal_GeoFenceViolation()
    {
        var bRet = false;

        try
        {
            var eve = EventWaitHandle.OpenExisting("TDLoc_VFlag");

            eve.Set();
            eve.Close();
            bRet = true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return bRet;
    }

    /// <summary>
    /// With bDisposing false nothing happens, since only the watcher needs releasing.
    /// </summary>
    protected virtual void Dispose(bool bDisposing)
    {
        if (bDisposing)
        {
            dispose_managed();
        }
    }

    /// <summary>
    /// Releases the tracking watcher. No finalizer exists on this class, so suppressing
    /// finalization only matters for subclasses.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}
