namespace BallCalibrator.Core;

/// <summary>
/// 一次校准的全部状态：配置文档、追踪器正在用的几何（Running）、正在调整的几何（Edited）与撤销栈、
/// 收到的击球与选中项、保存与等待 BallTracker 重启。所有改动在调用线程上触发 <see cref="Changed"/>。
/// </summary>
public sealed class CalibrationSession
{
    private readonly List<CalibrationShot> _shots = new();
    private readonly Stack<TrackerGeometry> _undo = new();
    private int _lastIndex;
    private bool _trackerLinked;
    private bool _trackerRestarted;

    /// <summary>载入配置；读不了时抛出。</summary>
    public CalibrationSession(TrackerConfigStore store)
    {
        Store = store;
        Document = store.Load();
        Running = Edited = Document.Geometry;
    }

    public event Action? Changed;

    public TrackerConfigStore Store { get; }
    public TrackerConfigDocument Document { get; private set; }
    /// <summary>BallTracker 当前使用的几何：启动时的配置文件，保存后在它重启时换成新文件。</summary>
    public TrackerGeometry Running { get; private set; }
    public TrackerGeometry Edited { get; private set; }
    /// <summary>已保存，BallTracker 还没重启加载新参数。</summary>
    public bool PendingRestart { get; private set; }

    public IReadOnlyList<CalibrationShot> Shots => _shots;
    /// <summary>设置选中项不触发 Changed，界面自己刷新。</summary>
    public CalibrationShot? Selected { get; set; }
    public int LabeledCount => _shots.Count(s => s.Observed.HasValue);

    public ErrorStats CurrentErrors => Calibration.Errors(_shots, Running);
    public ErrorStats EditedErrors => Calibration.Errors(_shots, Edited);
    public IEnumerable<CalibrationShot> InconsistentShots => _shots.Where(s => s.ConsistencyErrorPx > 2);
    public IReadOnlyList<ConfigChange> PendingChanges => Document.Diff(Edited);

    // ---------- 参数 ----------

    public bool CanUndo => _undo.Count > 0;

    /// <summary>记下当前参数作为一个撤销点（与上一个相同则不重复记）。</summary>
    public void PushUndo()
    {
        if (_undo.Count == 0 || _undo.Peek() != Edited) _undo.Push(Edited);
    }

    public void SetEdited(TrackerGeometry g, bool pushUndo = false)
    {
        if (pushUndo) PushUndo();
        Edited = g;
        Changed?.Invoke();
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        Edited = _undo.Pop();
        Changed?.Invoke();
    }

    public void ResetToRunning() => SetEdited(Running, pushUndo: true);

    public void ResetToFile() => SetEdited(Document.Geometry, pushUndo: true);

    /// <summary>重新读取配置文件；正在调整的参数保留，与新文件比较得出待保存项。</summary>
    public void Reload()
    {
        Document = Store.Load();
        Changed?.Invoke();
    }

    /// <summary>从 Edited 出发求解勾选的参数，结果成为新的 Edited（有变化时可撤销）。</summary>
    public SolveResult Solve(IReadOnlyList<GeometryParam> free)
    {
        var result = Calibration.Solve(_shots, Edited, free);
        SetEdited(result.Geometry, pushUndo: result.Geometry != Edited);
        return result;
    }

    // ---------- 击球 ----------

    /// <summary>记下一次触发并选中它，等待用户点出实际撞击点。</summary>
    public CalibrationShot AddTrigger(TriggerMessage trigger, DateTime receivedUtc)
    {
        var shot = new CalibrationShot(++_lastIndex, trigger, Running, receivedUtc);
        _shots.Add(shot);
        Selected = shot;
        Changed?.Invoke();
        return shot;
    }

    public void SetObserved(CalibrationShot shot, double px, double py)
    {
        shot.Observed = (px, py);
        Changed?.Invoke();
    }

    /// <summary>删除一球；删的是选中项时改选它后面的一球（没有则前一球）。</summary>
    public void Remove(CalibrationShot shot)
    {
        int i = _shots.IndexOf(shot);
        if (i < 0) return;
        _shots.RemoveAt(i);
        if (Selected == shot) Selected = _shots.Count == 0 ? null : _shots[System.Math.Min(i, _shots.Count - 1)];
        Changed?.Invoke();
    }

    public void ClearShots()
    {
        _shots.Clear();
        Selected = null;
        _lastIndex = 0;
        Changed?.Invoke();
    }

    /// <summary>按列表顺序前后移动选中项，停在两端。</summary>
    public void SelectRelative(int delta)
    {
        if (_shots.Count == 0) return;
        int i = Selected == null ? (delta > 0 ? -1 : _shots.Count) : _shots.IndexOf(Selected);
        Selected = _shots[System.Math.Clamp(i + delta, 0, _shots.Count - 1)];
        Changed?.Invoke();
    }

    // ---------- 保存 ----------

    /// <summary>把待保存项写入配置（经 Store），重新载入文档，并等待 BallTracker 重启。</summary>
    public async Task<ConfigSaveResult> SaveAsync()
    {
        var loaded = Document;
        var root = loaded.Apply(PendingChanges);
        var result = await Task.Run(() => Store.Save(loaded, root));
        if (result.Ok)
        {
            Document = Store.Load();
            PendingRestart = true;
            // 保存时没连着 BallTracker，下一次连上的就是用新文件启动的
            _trackerRestarted = !_trackerLinked;
        }
        Changed?.Invoke();
        return result;
    }

    // ---------- BallTracker 联机 ----------

    public void OnTrackerDisconnected()
    {
        _trackerLinked = false;
        if (PendingRestart) _trackerRestarted = true;
    }

    /// <summary>保存后断开又连上，视为 BallTracker 已用新文件重启：Running 换成文件里的几何。</summary>
    public void OnTrackerConnected()
    {
        _trackerLinked = true;
        if (!PendingRestart || !_trackerRestarted) return;
        PendingRestart = false;
        _trackerRestarted = false;
        Running = Document.Geometry;
        Changed?.Invoke();
    }
}
