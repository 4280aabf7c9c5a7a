namespace BallCalibrator.Core;

/// <summary>已标注击球的预测误差：像素，以及按水平比例换算的米。</summary>
public sealed record ErrorStats(int Count, double RmsPx, double MaxPx, double RmsMeters, double MaxMeters);

/// <summary>自动求解的结果：求得的几何、求解前后的误差、迭代次数与说明。</summary>
public sealed record SolveResult(TrackerGeometry Geometry, ErrorStats Before, ErrorStats After, int Iterations, string Message);

/// <summary>保存配置的结果，界面按 Ok 选择提示图标并显示 Message。</summary>
public sealed record ConfigSaveResult(bool Ok, string Message);
