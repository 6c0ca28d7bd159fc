// Stand-in for the alglib optimization routines, written from how the callers in src/ use them.
// This file holds the convex QP solver shared by the minqp and minnlc stand-ins: a Mehrotra
// predictor-corrector primal-dual interior-point method whose Newton systems are solved by LU with
// partial pivoting in a reverse Cuthill-McKee order, followed by an active-set polish step that
// returns the exact minimiser when the active set has been identified.
using MathNet.Numerics.LinearAlgebra;

/// <summary>One sparse linear row a'x (compared with Rhs).</summary>
internal sealed class QpRow
{
    public int[] Idx;
    public double[] Val;
    public double Rhs;

    public QpRow(int[] idx, double[] val, double rhs)
    {
        Idx = idx;
        Val = val;
        Rhs = rhs;
    }

    /// <summary>Builds a row from dense coefficients, keeping only the non-zero entries.</summary>
    public static QpRow FromDense(double[] coef, double rhs, double sign = 1.0)
    {
        var idx = new List<int>();
        var val = new List<double>();
        for (int j = 0; j < coef.Length; j++)
        {
            if (coef[j] != 0.0)
            {
                idx.Add(j);
                val.Add(sign * coef[j]);
            }
        }
        return new QpRow(idx.ToArray(), val.ToArray(), sign * rhs);
    }

    public double Dot(double[] x)
    {
        double r = 0;
        for (int k = 0; k < Idx.Length; k++) r += Val[k] * x[Idx[k]];
        return r;
    }
}

/// <summary>min 0.5 x'Hx + c'x  s.t.  Eq rows: a'x = rhs,  Ineq rows: a'x &gt;= rhs,  Lb &lt;= x &lt;= Ub.</summary>
internal sealed class QpProblem
{
    public int N;
    public double[,] H;          // full symmetric n x n (null means zero)
    public double[] C;           // n (null means zero)
    public List<QpRow> Eq = new List<QpRow>();
    public List<QpRow> Ineq = new List<QpRow>();
    public double[] Lb;          // null means -inf
    public double[] Ub;          // null means +inf
}

internal sealed class QpResult
{
    /// <summary>0 converged, 1 close to converged (iteration limit), -1 infeasible, -2 unbounded / not converged, -9 numerical failure.</summary>
    public int Status;
    public double[] X;
    /// <summary>Multipliers y of the equality rows (gradient condition Hx + c = A'y + G'z).</summary>
    public double[] EqMult;
    /// <summary>Multipliers z &gt;= 0 of the inequality rows.</summary>
    public double[] IneqMult;
    public double F;
    public int Iterations;
    public int Factorizations;
}

internal static class DenseQpSolver
{
    private const int MaxIterations = 200;

    public static QpResult Solve(QpProblem p, double eps)
    {
        if (!(eps > 0)) eps = 1e-9;
        int n = p.N;
        var res = new QpResult
        {
            X = new double[n],
            EqMult = new double[p.Eq.Count],
            IneqMult = new double[p.Ineq.Count],
        };
        double[] lb = new double[n], ub = new double[n];
        for (int j = 0; j < n; j++)
        {
            lb[j] = p.Lb == null ? double.NegativeInfinity : p.Lb[j];
            ub[j] = p.Ub == null ? double.PositiveInfinity : p.Ub[j];
        }

        // ---- presolve: eliminate fixed variables ----
        var xfull = new double[n];
        var pos = new int[n];
        var free = new List<int>();
        bool infeasible = false;
        for (int j = 0; j < n; j++)
        {
            if (lb[j] > ub[j] + 1e-12 * (1 + System.Math.Abs(lb[j])))
            {
                infeasible = true;
            }
            bool isFixed = !double.IsInfinity(lb[j]) && !double.IsInfinity(ub[j]) &&
                           ub[j] - lb[j] <= 1e-13 * (1 + System.Math.Abs(lb[j]));
            if (isFixed)
            {
                pos[j] = -1;
                xfull[j] = lb[j];
            }
            else
            {
                pos[j] = free.Count;
                free.Add(j);
            }
        }
        int nf = free.Count;

        var H = new double[nf, nf];
        var c = new double[nf];
        for (int a = 0; a < nf; a++)
        {
            int ja = free[a];
            c[a] = p.C == null ? 0 : p.C[ja];
            if (p.H != null)
            {
                for (int b = 0; b < nf; b++) H[a, b] = p.H[ja, free[b]];
                for (int k = 0; k < n; k++)
                    if (pos[k] < 0 && xfull[k] != 0) c[a] += p.H[ja, k] * xfull[k];
            }
        }

        var eqRows = new List<QpRow>();
        var eqMap = new List<int>();
        var inRows = new List<QpRow>();
        var inMap = new List<int>();   // original ineq index, or -1 for a bound row
        for (int r = 0; r < p.Eq.Count && !infeasible; r++)
        {
            var row = Reduce(p.Eq[r], pos, xfull);
            if (row.Idx.Length == 0)
            {
                if (System.Math.Abs(row.Rhs) > 1e-9 * (1 + System.Math.Abs(p.Eq[r].Rhs))) infeasible = true;
                continue;
            }
            eqRows.Add(row);
            eqMap.Add(r);
        }
        for (int r = 0; r < p.Ineq.Count && !infeasible; r++)
        {
            var row = Reduce(p.Ineq[r], pos, xfull);
            if (row.Idx.Length == 0)
            {
                if (row.Rhs > 1e-9 * (1 + System.Math.Abs(p.Ineq[r].Rhs))) infeasible = true;
                continue;
            }
            inRows.Add(row);
            inMap.Add(r);
        }
        for (int a = 0; a < nf; a++)
        {
            int j = free[a];
            if (!double.IsInfinity(lb[j]))
            {
                inRows.Add(new QpRow(new[] { a }, new[] { 1.0 }, lb[j]));
                inMap.Add(-1);
            }
            if (!double.IsInfinity(ub[j]))
            {
                inRows.Add(new QpRow(new[] { a }, new[] { -1.0 }, -ub[j]));
                inMap.Add(-1);
            }
        }

        if (infeasible)
        {
            res.Status = -1;
            for (int j = 0; j < n; j++)
                res.X[j] = pos[j] < 0 ? xfull[j] : Clamp(0, lb[j], ub[j]);
            res.F = Objective(p, res.X);
            return res;
        }

        var core = Ipm(nf, H, c, eqRows, inRows, eps);
        for (int a = 0; a < nf; a++) xfull[free[a]] = core.X[a];
        // The iterate may sit a hair outside a bound; pull it back.
        for (int j = 0; j < n; j++) xfull[j] = Clamp(xfull[j], lb[j], ub[j]);
        res.X = xfull;
        for (int r = 0; r < eqRows.Count; r++) res.EqMult[eqMap[r]] = core.EqMult[r];
        for (int r = 0; r < inRows.Count; r++)
            if (inMap[r] >= 0) res.IneqMult[inMap[r]] = core.IneqMult[r];
        res.Status = core.Status;
        res.Iterations = core.Iterations;
        res.Factorizations = core.Factorizations;
        res.F = Objective(p, xfull);
        return res;
    }

    private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

    private static double Objective(QpProblem p, double[] x)
    {
        int n = p.N;
        double f = 0;
        for (int i = 0; i < n; i++)
        {
            if (p.C != null) f += p.C[i] * x[i];
            if (p.H != null && x[i] != 0)
            {
                double hx = 0;
                for (int j = 0; j < n; j++) hx += p.H[i, j] * x[j];
                f += 0.5 * x[i] * hx;
            }
        }
        return f;
    }

    private static QpRow Reduce(QpRow row, int[] pos, double[] xfixed)
    {
        var idx = new List<int>();
        var val = new List<double>();
        double rhs = row.Rhs;
        for (int k = 0; k < row.Idx.Length; k++)
        {
            int j = row.Idx[k];
            if (row.Val[k] == 0) continue;
            if (pos[j] < 0) rhs -= row.Val[k] * xfixed[j];
            else
            {
                idx.Add(pos[j]);
                val.Add(row.Val[k]);
            }
        }
        return new QpRow(idx.ToArray(), val.ToArray(), rhs);
    }

    private sealed class IpmOut
    {
        public int Status;
        public double[] X, EqMult, IneqMult;
        public int Iterations, Factorizations;
    }

    /// <summary>
    /// Primal-dual interior point for min 0.5x'Hx + c'x, A x = b, G x - s = h, s &gt;= 0.
    /// Each Newton system is reduced to the symmetric quasi-definite KKT matrix
    /// [H + G'WG, A'; A, -delta] (W = Z/S) and solved by the banded-order LU of KktFactor.
    /// </summary>
    private static IpmOut Ipm(int n, double[,] H, double[] c, List<QpRow> E, List<QpRow> G, double eps)
    {
        int me = E.Count, mi = G.Count, dim = n + me;
        var o = new IpmOut { X = new double[n], EqMult = new double[me], IneqMult = new double[mi] };
        if (n == 0)
        {
            o.Status = 0;
            return o;
        }

        double hNorm = 0;
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++) hNorm = System.Math.Max(hNorm, System.Math.Abs(H[i, j]));
        double cNorm = MaxAbs(c);
        double bNorm = 0;
        foreach (var r in E) bNorm = System.Math.Max(bNorm, System.Math.Abs(r.Rhs));
        foreach (var r in G) bNorm = System.Math.Max(bNorm, System.Math.Abs(r.Rhs));
        double regP = 1e-11 * (1 + hNorm);
        double regD = 1e-14 * (1 + hNorm);

        double[] x = new double[n], y = new double[me], z = new double[mi], s = new double[mi];
        double[] w = new double[mi];

        // ---- initial point: a regularised least-squares-like solve with W = I ----
        for (int i = 0; i < mi; i++) w[i] = 1.0;
        var ord = KktOrdering.Build(n, H, E, G);
        var lu = Factor(n, H, E, G, w, regP, regD, ord);
        o.Factorizations++;
        {
            var rhs = new double[dim];
            for (int i = 0; i < n; i++) rhs[i] = -c[i];
            for (int i = 0; i < mi; i++) AddScaled(rhs, G[i], G[i].Rhs);
            for (int e = 0; e < me; e++) rhs[n + e] = E[e].Rhs;
            var sol = lu.SolveRefined(rhs);
            if (sol == null)
            {
                o.Status = -9;
                return o;
            }
            Array.Copy(sol, x, n);
        }
        // The same solve gives a dual estimate z = -(Gx - h); both are shifted to be positive.
        if (mi > 0)
        {
            double minS = double.PositiveInfinity, maxS = double.NegativeInfinity;
            for (int i = 0; i < mi; i++)
            {
                s[i] = G[i].Dot(x) - G[i].Rhs;
                minS = System.Math.Min(minS, s[i]);
                maxS = System.Math.Max(maxS, s[i]);
            }
            double shiftS = minS >= 1e-8 ? 0 : 1 - minS;
            double shiftZ = -maxS >= 1e-8 ? 0 : 1 + maxS;
            for (int i = 0; i < mi; i++)
            {
                z[i] = -s[i] + shiftZ;
                s[i] += shiftS;
            }
        }

        double[] rd = new double[n], rp = new double[me], ri = new double[mi];
        double[] dxA = new double[n], dyA = new double[me], dzA = new double[mi], dsA = new double[mi];
        double[] dx = new double[n], dy = new double[me], dz = new double[mi], ds = new double[mi];
        double[] rc = new double[mi];
        int status = -2;
        int it;
        double bestMerit = double.PositiveInfinity;
        int bestIt = 0;
        double[] bx = new double[n], by = new double[me], bz = new double[mi], bs = new double[mi];
        int smallSteps = 0;
        for (it = 0; it < MaxIterations; it++)
        {
            // residuals
            double hxNorm = 0;
            for (int i = 0; i < n; i++)
            {
                double v = c[i];
                double hx = 0;
                for (int j = 0; j < n; j++) hx += H[i, j] * x[j];
                hxNorm = System.Math.Max(hxNorm, System.Math.Abs(hx));
                rd[i] = v + hx;
            }
            for (int e = 0; e < me; e++)
            {
                AddScaled(rd, E[e], -y[e]);
                rp[e] = E[e].Dot(x) - E[e].Rhs;
            }
            for (int i = 0; i < mi; i++)
            {
                AddScaled(rd, G[i], -z[i]);
                ri[i] = G[i].Dot(x) - s[i] - G[i].Rhs;
            }
            double gap = 0;
            for (int i = 0; i < mi; i++) gap += s[i] * z[i];
            double mu = mi > 0 ? gap / mi : 0;

            double resP = System.Math.Max(MaxAbs(rp), MaxAbs(ri));
            double resD = MaxAbs(rd);
            double fval = 0;
            for (int i = 0; i < n; i++) fval += c[i] * x[i];
            double tolP = eps * (1 + bNorm + MaxAbs(x));
            double tolD = eps * (1 + cNorm + hxNorm);
            double tolG = eps * (1 + System.Math.Abs(fval) + hxNorm * MaxAbs(x));
            if (double.IsNaN(resP) || double.IsNaN(resD) || double.IsNaN(gap))
            {
                status = -9;
                break;
            }
            if (resP <= tolP && resD <= tolD && gap <= tolG)
            {
                status = 0;
                break;
            }
            // Remember the best iterate: in badly conditioned problems the residuals can stall at
            // a floor slightly above the tolerance and the iterates then drift.
            double merit = System.Math.Max(resP / tolP, System.Math.Max(resD / tolD, gap / tolG));
            if (merit < bestMerit)
            {
                bestMerit = merit;
                bestIt = it;
                Array.Copy(x, bx, n);
                Array.Copy(y, by, me);
                Array.Copy(z, bz, mi);
                Array.Copy(s, bs, mi);
            }
            else if (it - bestIt > 15)
            {
                break;
            }
            if (MaxAbs(z) > 1e14 || MaxAbs(x) > 1e14 || smallSteps > 10)
            {
                break;
            }

            // Newton system
            for (int i = 0; i < mi; i++) w[i] = System.Math.Min(System.Math.Max(z[i] / s[i], 1e-40), 1e40);
            lu = Factor(n, H, E, G, w, regP, regD, ord);
            o.Factorizations++;

            // predictor (affine scaling)
            for (int i = 0; i < mi; i++) rc[i] = s[i] * z[i];
            if (!Direction(lu, n, E, G, w, s, rd, rp, ri, rc, dxA, dyA, dzA, dsA))
            {
                status = -9;
                break;
            }
            double alphaAff = System.Math.Min(MaxStep(s, dsA), MaxStep(z, dzA));
            double sigma = 0;
            if (mi > 0)
            {
                double muAff = 0;
                for (int i = 0; i < mi; i++) muAff += (s[i] + alphaAff * dsA[i]) * (z[i] + alphaAff * dzA[i]);
                muAff /= mi;
                sigma = System.Math.Pow(System.Math.Max(muAff, 0) / mu, 3);
                if (sigma > 1) sigma = 1;
            }

            // corrector
            for (int i = 0; i < mi; i++) rc[i] = s[i] * z[i] + dsA[i] * dzA[i] - sigma * mu;
            if (!Direction(lu, n, E, G, w, s, rd, rp, ri, rc, dx, dy, dz, ds))
            {
                status = -9;
                break;
            }
            double alpha = System.Math.Min(1.0, 0.995 * System.Math.Min(MaxStep(s, ds), MaxStep(z, dz)));
            if (mi == 0) alpha = 1.0;
            smallSteps = alpha < 1e-8 ? smallSteps + 1 : 0;
            for (int i = 0; i < n; i++) x[i] += alpha * dx[i];
            for (int e = 0; e < me; e++) y[e] += alpha * dy[e];
            for (int i = 0; i < mi; i++)
            {
                z[i] = System.Math.Max(z[i] + alpha * dz[i], 1e-300);
                s[i] = System.Math.Max(s[i] + alpha * ds[i], 1e-300);
            }
        }

        bool haveIterate = true;
        if (status != 0)
        {
            if (!double.IsInfinity(bestMerit))
            {
                Array.Copy(bx, x, n);
                Array.Copy(by, y, me);
                Array.Copy(bz, z, mi);
                Array.Copy(bs, s, mi);
                status = -2;
            }
            else
            {
                haveIterate = status != -9;
            }
        }
        if (status == -2)
        {
            // Not converged: decide whether this is almost a solution, infeasibility or unboundedness.
            double resP = 0, resD = 0, gap = 0;
            for (int e = 0; e < me; e++) resP = System.Math.Max(resP, System.Math.Abs(E[e].Dot(x) - E[e].Rhs));
            for (int i = 0; i < mi; i++)
            {
                resP = System.Math.Max(resP, System.Math.Max(0, G[i].Rhs - G[i].Dot(x)));
                gap += s[i] * z[i];
            }
            var g = (double[])c.Clone();
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) g[i] += H[i, j] * x[j];
            for (int e = 0; e < me; e++) AddScaled(g, E[e], -y[e]);
            for (int i = 0; i < mi; i++) AddScaled(g, G[i], -z[i]);
            resD = MaxAbs(g);
            double loose = 1e-6;
            double scaleP = 1 + bNorm + MaxAbs(x);
            double fval = 0;
            for (int i = 0; i < n; i++) fval += c[i] * x[i];
            if (resP <= loose * scaleP && resD <= loose * (1 + cNorm + hNorm * MaxAbs(x)) &&
                gap <= loose * (1 + System.Math.Abs(fval) + hNorm * MaxAbs(x) * MaxAbs(x)))
                status = 1;
            else if (resP > loose * scaleP)
                status = -1;
            else
                status = -2;
        }

        // Polish: solve the equality-constrained QP on the active set guessed by the interior point
        // (rows with z > s). It is accepted only if it is feasible, its multipliers have the right
        // signs and its stationarity residual is small, which makes it the exact minimiser.
        if (mi > 0 && haveIterate && Polish(n, H, c, E, G, x, y, z, s, regP, regD, eps, bNorm, cNorm, hNorm))
        {
            status = 0;
            o.Factorizations++;
        }

        o.Status = status;
        o.X = x;
        o.EqMult = y;
        o.IneqMult = z;
        o.Iterations = it;
        return o;
    }

    private static bool Polish(int n, double[,] H, double[] c, List<QpRow> E, List<QpRow> G,
        double[] x, double[] y, double[] z, double[] s, double regP, double regD, double eps,
        double bNorm, double cNorm, double hNorm)
    {
        int me = E.Count, mi = G.Count;
        var rows = new List<QpRow>(E);
        var act = new List<int>();
        for (int i = 0; i < mi; i++)
        {
            if (z[i] > s[i])
            {
                rows.Add(G[i]);
                act.Add(i);
            }
        }
        int dim = n + rows.Count;
        var noG = new List<QpRow>();
        var ord = KktOrdering.Build(n, H, rows, noG);
        var f = Factor(n, H, rows, noG, new double[0], regP, regD, ord);
        var rhs = new double[dim];
        for (int i = 0; i < n; i++) rhs[i] = -c[i];
        for (int e = 0; e < rows.Count; e++) rhs[n + e] = rows[e].Rhs;
        var sol = f.SolveRefined(rhs);
        if (sol == null) return false;
        var xp = new double[n];
        Array.Copy(sol, xp, n);
        var mult = new double[rows.Count];
        for (int e = 0; e < rows.Count; e++) mult[e] = -sol[n + e];

        double xNorm = MaxAbs(xp);
        double tolP = 10 * eps * (1 + bNorm + xNorm);
        double multNorm = MaxAbs(mult);
        double tolD = 10 * eps * (1 + cNorm + hNorm * xNorm + multNorm);
        // primal feasibility
        for (int e = 0; e < me; e++)
            if (System.Math.Abs(E[e].Dot(xp) - E[e].Rhs) > tolP) return false;
        for (int i = 0; i < mi; i++)
            if (G[i].Dot(xp) < G[i].Rhs - tolP) return false;
        // dual signs
        for (int k = 0; k < act.Count; k++)
            if (mult[me + k] < -tolD) return false;
        // stationarity
        var g = (double[])c.Clone();
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++) g[i] += H[i, j] * xp[j];
        for (int e = 0; e < rows.Count; e++) AddScaled(g, rows[e], -mult[e]);
        if (MaxAbs(g) > tolD) return false;

        Array.Copy(xp, x, n);
        for (int e = 0; e < me; e++) y[e] = mult[e];
        for (int i = 0; i < mi; i++)
        {
            z[i] = 0;
            s[i] = G[i].Dot(xp) - G[i].Rhs;
        }
        for (int k = 0; k < act.Count; k++) z[act[k]] = System.Math.Max(mult[me + k], 0);
        return true;
    }

    private static bool Direction(KktFactor lu, int n, List<QpRow> E, List<QpRow> G, double[] w, double[] s,
        double[] rd, double[] rp, double[] ri, double[] rc,
        double[] dx, double[] dy, double[] dz, double[] ds)
    {
        int me = E.Count, mi = G.Count;
        var rhs = new double[n + me];
        for (int i = 0; i < n; i++) rhs[i] = -rd[i];
        for (int i = 0; i < mi; i++) AddScaled(rhs, G[i], -(w[i] * ri[i] + rc[i] / s[i]));
        for (int e = 0; e < me; e++) rhs[n + e] = -rp[e];
        var sol = lu.SolveRefined(rhs);
        if (sol == null) return false;
        for (int i = 0; i < n; i++) dx[i] = sol[i];
        for (int e = 0; e < me; e++) dy[e] = -sol[n + e];
        for (int i = 0; i < mi; i++)
        {
            ds[i] = G[i].Dot(dx) + ri[i];
            dz[i] = -rc[i] / s[i] - w[i] * ds[i];
        }
        return true;
    }

    /// <summary>
    /// Fill-reducing (reverse Cuthill-McKee) ordering of the KKT sparsity pattern, computed once per
    /// solve because the pattern does not change between interior-point iterations.
    /// </summary>
    private sealed class KktOrdering
    {
        public int Dim;
        public int[] Perm;      // new index -> old index

        public static KktOrdering Build(int n, double[,] H, List<QpRow> E, List<QpRow> G)
        {
            int me = E.Count, dim = n + me;
            var adj = new HashSet<int>[dim];
            for (int i = 0; i < dim; i++) adj[i] = new HashSet<int>();
            void Link(int a, int b)
            {
                if (a == b) return;
                adj[a].Add(b);
                adj[b].Add(a);
            }
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (H[i, j] != 0 || H[j, i] != 0) Link(i, j);
            foreach (var row in G)
                for (int a = 0; a < row.Idx.Length; a++)
                    for (int b = a + 1; b < row.Idx.Length; b++) Link(row.Idx[a], row.Idx[b]);
            for (int e = 0; e < me; e++)
                foreach (var j in E[e].Idx) Link(n + e, j);

            // reverse Cuthill-McKee, one connected component at a time
            var order = new List<int>(dim);
            var visited = new bool[dim];
            var byDegree = Enumerable.Range(0, dim).OrderBy(i => adj[i].Count).ToArray();
            foreach (var seed in byDegree)
            {
                if (visited[seed]) continue;
                int start = PseudoPeripheral(seed, adj);
                var queue = new Queue<int>();
                queue.Enqueue(start);
                visited[start] = true;
                while (queue.Count > 0)
                {
                    int v = queue.Dequeue();
                    order.Add(v);
                    foreach (var u in adj[v].Where(u => !visited[u]).OrderBy(u => adj[u].Count))
                    {
                        visited[u] = true;
                        queue.Enqueue(u);
                    }
                }
            }
            order.Reverse();
            return new KktOrdering { Dim = dim, Perm = order.ToArray() };
        }

        private static int PseudoPeripheral(int seed, HashSet<int>[] adj)
        {
            int node = seed, lastDepth = -1;
            for (int pass = 0; pass < 5; pass++)
            {
                var depth = new Dictionary<int, int> { [node] = 0 };
                var q = new Queue<int>();
                q.Enqueue(node);
                int far = node;
                while (q.Count > 0)
                {
                    int v = q.Dequeue();
                    foreach (var u in adj[v])
                    {
                        if (depth.ContainsKey(u)) continue;
                        depth[u] = depth[v] + 1;
                        q.Enqueue(u);
                        if (depth[u] > depth[far] || (depth[u] == depth[far] && adj[u].Count < adj[far].Count)) far = u;
                    }
                }
                if (depth[far] <= lastDepth) break;
                lastDepth = depth[far];
                node = far;
            }
            return node;
        }
    }

    /// <summary>
    /// LU factorisation with partial pivoting of the regularised KKT matrix, taken in the RCM order
    /// so that the factors stay close to a band; zero multipliers and the known right end of each
    /// row are skipped, which keeps the cost near that of a banded solver for MPC-shaped problems.
    /// </summary>
    private sealed class KktFactor
    {
        private readonly int _n, _dim;
        private readonly double[,] _m;           // regularised matrix, original ordering
        private readonly double _regP, _regD;
        private readonly int[] _perm;            // new index -> old index
        private readonly double[] _a;            // row-major LU factors in the permuted order
        private readonly int[] _swap;            // row exchanged with row k at step k
        private readonly int[] _hi;              // last possibly non-zero column of each U row
        private readonly int[] _lo;              // first possibly non-zero column of each L row
        public readonly bool Ok;

        public KktFactor(double[,] m, int n, double regP, double regD, KktOrdering ord)
        {
            _m = m;
            _n = n;
            _dim = m.GetLength(0);
            _regP = regP;
            _regD = regD;
            _perm = ord.Perm;
            int dim = _dim;
            _a = new double[dim * dim];
            _swap = new int[dim];
            _hi = new int[dim];
            _lo = new int[dim];
            for (int i = 0; i < dim; i++)
            {
                int pi = _perm[i];
                int hi = i, lo = i;
                for (int j = 0; j < dim; j++)
                {
                    double v = m[pi, _perm[j]];
                    _a[i * dim + j] = v;
                    if (v != 0)
                    {
                        if (j > hi) hi = j;
                        if (j < lo) lo = j;
                    }
                }
                _hi[i] = hi;
                _lo[i] = lo;
            }
            Ok = Decompose();
        }

        private bool Decompose()
        {
            int dim = _dim;
            var a = _a;
            int vw = System.Numerics.Vector<double>.Count;
            bool simd = System.Numerics.Vector.IsHardwareAccelerated;
            for (int k = 0; k < dim; k++)
            {
                int p = k;
                double best = System.Math.Abs(a[k * dim + k]);
                for (int i = k + 1; i < dim; i++)
                {
                    if (_lo[i] > k) continue;
                    double v = System.Math.Abs(a[i * dim + k]);
                    if (v > best)
                    {
                        best = v;
                        p = i;
                    }
                }
                if (!(best > 0) || double.IsInfinity(best)) return false;
                _swap[k] = p;
                if (p != k)
                {
                    int end = System.Math.Max(_hi[k], _hi[p]);
                    int start = System.Math.Min(_lo[k], _lo[p]);
                    for (int j = start; j <= end; j++)
                    {
                        double t = a[k * dim + j];
                        a[k * dim + j] = a[p * dim + j];
                        a[p * dim + j] = t;
                    }
                    (_hi[k], _hi[p]) = (_hi[p], _hi[k]);
                    (_lo[k], _lo[p]) = (_lo[p], _lo[k]);
                }
                double pivot = a[k * dim + k];
                int hiK = _hi[k];
                int len = hiK - k;
                for (int i = k + 1; i < dim; i++)
                {
                    if (_lo[i] > k) continue;
                    double l = a[i * dim + k];
                    if (l == 0) continue;
                    l /= pivot;
                    a[i * dim + k] = l;
                    if (len > 0)
                    {
                        var rk = new Span<double>(a, k * dim + k + 1, len);
                        var ri = new Span<double>(a, i * dim + k + 1, len);
                        int j = 0;
                        if (simd && len >= vw)
                        {
                            var vl = new System.Numerics.Vector<double>(l);
                            for (; j <= len - vw; j += vw)
                            {
                                var vi = new System.Numerics.Vector<double>(ri.Slice(j));
                                var vk = new System.Numerics.Vector<double>(rk.Slice(j));
                                (vi - vl * vk).CopyTo(ri.Slice(j));
                            }
                        }
                        for (; j < len; j++) ri[j] -= l * rk[j];
                    }
                    if (hiK > _hi[i]) _hi[i] = hiK;
                }
            }
            return true;
        }

        private double[] SolveRaw(double[] b)
        {
            int dim = _dim;
            var a = _a;
            var y = new double[dim];
            for (int i = 0; i < dim; i++) y[i] = b[_perm[i]];
            for (int k = 0; k < dim; k++)
            {
                int p = _swap[k];
                if (p != k) (y[k], y[p]) = (y[p], y[k]);
            }
            // L has unit diagonal; its row i lives in columns lo..i-1
            for (int i = 0; i < dim; i++)
            {
                double sum = y[i];
                for (int k = System.Math.Min(_lo[i], i); k < i; k++) sum -= a[i * dim + k] * y[k];
                y[i] = sum;
            }
            for (int i = dim - 1; i >= 0; i--)
            {
                double sum = y[i];
                int hi = _hi[i];
                for (int j = i + 1; j <= hi; j++) sum -= a[i * dim + j] * y[j];
                y[i] = sum / a[i * dim + i];
            }
            var x = new double[dim];
            for (int i = 0; i < dim; i++) x[_perm[i]] = y[i];
            return x;
        }

        /// <summary>Solves with the regularised factorisation, then refines towards the unregularised system.</summary>
        public double[] SolveRefined(double[] rhs)
        {
            if (!Ok) return null;
            int dim = _dim;
            var sol = SolveRaw(rhs);
            var r = new double[dim];
            double target = 1e-15 * (1 + MaxAbs(rhs));
            double res = Residual(rhs, sol, r);
            for (int pass = 0; pass < 10 && res > target; pass++)
            {
                var corr = SolveRaw(r);
                var trial = new double[dim];
                for (int i = 0; i < dim; i++) trial[i] = sol[i] + corr[i];
                var rt = new double[dim];
                double resT = Residual(rhs, trial, rt);
                if (!(resT < res)) break;
                bool slow = resT > 0.5 * res;
                sol = trial;
                r = rt;
                res = resT;
                if (slow && pass >= 2) break;
            }
            foreach (var v in sol)
                if (double.IsNaN(v) || double.IsInfinity(v)) return null;
            return sol;
        }

        /// <summary>r = rhs - M0 sol for the unregularised matrix M0; returns max |r|.</summary>
        private double Residual(double[] rhs, double[] sol, double[] r)
        {
            int dim = _dim;
            double worst = 0;
            for (int i = 0; i < dim; i++)
            {
                double v = rhs[i];
                for (int j = 0; j < dim; j++)
                {
                    double a = _m[i, j];
                    if (a != 0) v -= a * sol[j];
                }
                v += (i < _n ? _regP : -_regD) * sol[i];
                r[i] = v;
                worst = System.Math.Max(worst, System.Math.Abs(v));
            }
            return double.IsNaN(worst) ? double.PositiveInfinity : worst;
        }
    }

    private static KktFactor Factor(int n, double[,] H, List<QpRow> E, List<QpRow> G,
        double[] w, double regP, double regD, KktOrdering ord)
    {
        int me = E.Count, dim = n + me;
        var m = new double[dim, dim];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++) m[i, j] = H[i, j];
            m[i, i] += regP;
        }
        for (int r = 0; r < G.Count; r++)
        {
            var row = G[r];
            double wr = w[r];
            for (int a = 0; a < row.Idx.Length; a++)
            {
                double va = wr * row.Val[a];
                int ia = row.Idx[a];
                for (int b = 0; b < row.Idx.Length; b++) m[ia, row.Idx[b]] += va * row.Val[b];
            }
        }
        for (int e = 0; e < me; e++)
        {
            var row = E[e];
            for (int a = 0; a < row.Idx.Length; a++)
            {
                m[n + e, row.Idx[a]] += row.Val[a];
                m[row.Idx[a], n + e] += row.Val[a];
            }
            m[n + e, n + e] = -regD;
        }
        return new KktFactor(m, n, regP, regD, ord);
    }

    private static void AddScaled(double[] target, QpRow row, double scale)
    {
        if (scale == 0) return;
        for (int k = 0; k < row.Idx.Length; k++) target[row.Idx[k]] += scale * row.Val[k];
    }

    private static double MaxStep(double[] v, double[] dv)
    {
        double a = 1.0;
        for (int i = 0; i < v.Length; i++)
            if (dv[i] < 0) a = System.Math.Min(a, -v[i] / dv[i]);
        return a;
    }

    private static double MaxAbs(double[] v)
    {
        double m = 0;
        foreach (var t in v) m = System.Math.Max(m, System.Math.Abs(t));
        return m;
    }
}
