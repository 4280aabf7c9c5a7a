/*
 * Measures and reduces the pixel gap between where each calibration shot is predicted to land
 * under a tracker geometry and where it was observed. Errors collects squared pixel distances from
 * shots that have both an observation and a prediction, and reports RMS and worst error in pixels
 * and in length. Solve packs the chosen free parameters into a vector, rebuilds a geometry from it
 * on every evaluation, and runs Levenberg–Marquardt on the residuals. Each damped normal-equation
 * system is solved by SolveLinear, and the before and after statistics both come from Errors on
 * the observed shots.
 */
namespace BallCalibrator.Core;

/// <summary>预测误差：追踪器在当前几何下会把球画到哪里，和观察值差多少。</summary>
public static class Calibration
{
    public static ErrorStats Errors(IEnumerable<CalibrationShot> shots, TrackerGeometry g)
    {
        // 每像素对应的长度
        double unitsPerPixel = g.Width / System.Math.Max(1, g.WidthPx);
        int n = 0; double sum = 0, worst = 0;
        foreach (var s in shots)
        {
            // A shot with no observation or a null prediction is skipped and does not count toward
            // n.
            if (s.Observed is not var (ox, oy)) continue;
            if (s.Predict(g) is not var (px, py)) continue;
            double d2 = (px - ox) * (px - ox) + (py - oy) * (py - oy);
            sum += d2; worst = System.Math.Max(worst, System.Math.Sqrt(d2)); n++;
        }
        // With no usable shot rms is 0 rather than NaN; errors of 3 and 4 px give sqrt((9+16)/2) ≈
        // 3.54 px.
        double rms = n == 0 ? 0 : System.Math.Sqrt(sum / n);
        // unitsPerPixel divides Width by WidthPx with a floor of 1, so a zero pixel width cannot
        // divide by zero.
        return new ErrorStats(n, rms, worst, rms * unitsPerPixel, worst * unitsPerPixel);
    }

    /// <summary>
    /// 最小二乘求解：各击球误差 + 偏离起点的罚项（除以参数步长）拼成残差向量，
    /// 用列文伯格–马夸尔特法迭代；接受一次下降就降低阻尼，被拒时升高阻尼。
    /// </summary>
    public static SolveResult Solve(
        IReadOnlyList<CalibrationShot> shots, TrackerGeometry start,
        IReadOnlyList<GeometryParam> free, double priorPxPerScale = 0.5, int maxIterations = 200)
    {
        // The before stats use the same observed subset that the solver fits, so before and after
        // compare the same shots.
        var used = shots.Where(s => s.Observed.HasValue).ToList();
        var before = Errors(used, start);
        if (free.Count == 0) return new SolveResult(start, before, before, 0, "未选择参数");
        if (used.Count == 0) return new SolveResult(start, before, before, 0, "没有已标注观测点的击球");

        int m = free.Count;
        // scales and x0 follow the order of free; index i in every vector below refers to free[i].
        var scales = free.Select(p => GeometryParams.Info(p).SolverScale).ToArray();
        var x0 = free.Select(start.Get).ToArray();

        // Starts from start and overwrites only the free parameters, so every other field keeps
        // its starting value.
        TrackerGeometry Build(double[] x)
        {
            var g = start;
            for (int i = 0; i < m; i++) g = g.With(free[i], x[i]);
            return g;
        }
        // Layout is x then y pixel error per used shot, then m prior terms; returns null if any
        // shot's prediction is null, so such a geometry is never scored.
        double[]? Residuals(double[] x)
        {
            var g = Build(x);
            var r = new List<double>(used.Count * 2 + m);
            foreach (var s in used)
            {
                if (s.Predict(g) is not var (px, py)) return null;
                r.Add(px - s.Observed!.Value.x);
                r.Add(py - s.Observed!.Value.y);
            }
            // 偏离起点的罚项：每个参数步长相当于 priorPxPerScale 像素
            for (int i = 0; i < m; i++) r.Add(priorPxPerScale * (x[i] - x0[i]) / scales[i]);
            return r.ToArray();
        }
        double Cost(double[] r) => r.Sum(v => v * v);

        var x = (double[])x0.Clone();
        var r = Residuals(x);
        // 起点就有已标注的球不朝向屏幕时没有可比较的残差，原样返回
        if (r is null) return new SolveResult(start, before, before, 0, "有已标注的击球在当前参数下不朝向屏幕，无法求解");
        // Cost includes the prior terms, so the solver trades pixel error against distance from
        // the starting values.
        double cost = Cost(r);
        double damping = 1e-3;
        int iterations = 0;
        bool converged = false;

        for (; iterations < maxIterations; iterations++)
        {
            // 数值雅可比：每个参数按自身步长中心差分
            int rows = r.Length;
            var J = new double[rows, m];
            for (int j = 0; j < m; j++)
            {
                // Central difference with a step of one thousandth of the parameter's scale; a
                // scale of 0.5 gives h = 0.0005.
                double h = scales[j] * 1e-3;
                var xp = (double[])x.Clone(); xp[j] += h;
                var xm = (double[])x.Clone(); xm[j] -= h;
                var rp = Residuals(xp); var rm = Residuals(xm);
                // If a perturbed geometry makes a prediction null, the current x is returned with
                // its errors and the iterations done so far.
                if (rp is null || rm is null)
                    return new SolveResult(Build(x), before, Errors(used, Build(x)), iterations,
                        "参数接近使球不再朝向屏幕，停止");
                for (int i = 0; i < rows; i++) J[i, j] = (rp[i] - rm[i]) / (2 * h);
            }
            // 法方程
            var A = new double[m, m];
            var g = new double[m];
            // Builds A = JᵀJ and g = −Jᵀr, so A·dx = g gives the Gauss–Newton step.
            for (int a = 0; a < m; a++)
            {
                for (int b = 0; b < m; b++)
                {
                    double dot = 0;
                    for (int i = 0; i < rows; i++) dot += J[i, a] * J[i, b];
                    A[a, b] = dot;
                }
                double rg = 0;
                for (int i = 0; i < rows; i++) rg += J[i, a] * r[i];
                g[a] = -rg;
            }
            bool accepted = false;
            for (int attempt = 0; attempt < 12 && !accepted; attempt++)
            {
                var An = (double[,])A.Clone();
                // Damping is scaled by each diagonal entry; the 1e-12 floor still damps a
                // parameter whose column is all zero.
                for (int d = 0; d < m; d++) An[d, d] += damping * System.Math.Max(A[d, d], 1e-12);
                var dx = SolveLinear(An, g);
                // A singular system is retried with ten times the damping.
                if (dx is null) { damping *= 10; continue; }
                var xNew = x.Zip(dx, (p, q) => p + q).ToArray();
                var rNew = Residuals(xNew);
                // A step that makes a prediction null gets infinite cost and is rejected like any
                // uphill step.
                var newCost = rNew is null ? double.PositiveInfinity : Cost(rNew);
                if (newCost < cost)
                {
                    // The largest step of any parameter, measured in its own scale.
                    double stepInScales = dx.Select((v, i) => System.Math.Abs(v) / scales[i]).Max();
                    x = xNew;
                    double oldCost = cost;
                    r = rNew!; cost = newCost; damping = System.Math.Max(damping / 10, 1e-9); accepted = true;
                    // Converged when that step is under 1e-4 scales or the cost drop is under
                    // 1e-10 relative (absolute when cost is below 1); iterations++ counts this
                    // pass because the break skips the loop increment.
                    if (stepInScales < 1e-4 || oldCost - cost < 1e-10 * System.Math.Max(1, oldCost)) { iterations++; converged = true; }
                }
                else damping *= 10;
            }
            // Stops after 12 rejected attempts, by which point damping has grown by up to 10^12,
            // or on convergence.
            if (!accepted || converged) break;
        }
        var solved = Build(x);
        return new SolveResult(solved, before, Errors(used, solved), iterations, "完成");
    }

    /// <summary>高斯消元求解 Ax=b；矩阵奇异时返回 null。</summary>
    private static double[]? SolveLinear(double[,] a, double[] b)
    {
        // Gaussian elimination with partial pivoting on copies, so the caller's matrix and vector
        // stay unchanged.
        int n = b.Length;
        var m = (double[,])a.Clone();
        var v = (double[])b.Clone();
        for (int col = 0; col < n; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < n; r++) if (System.Math.Abs(m[r, col]) > System.Math.Abs(m[pivot, col])) pivot = r;
            // A largest remaining pivot below 1e-15 is treated as singular.
            if (System.Math.Abs(m[pivot, col]) < 1e-15) return null;
            if (pivot != col)
            {
                for (int c = 0; c < n; c++) (m[col, c], m[pivot, c]) = (m[pivot, c], m[col, c]);
                (v[col], v[pivot]) = (v[pivot], v[col]);
            }
            for (int r = col + 1; r < n; r++)
            {
                double f = m[r, col] / m[col, col];
                for (int c = col; c < n; c++) m[r, c] -= f * m[col, c];
                v[r] -= f * v[col];
            }
        }
        var x = new double[n];
        // Back substitution on the upper-triangular result.
        for (int r = n - 1; r >= 0; r--)
        {
            double sum = v[r];
            for (int c = r + 1; c < n; c++) sum -= m[r, c] * x[c];
            x[r] = sum / m[r, r];
        }
        return x;
    }
}
