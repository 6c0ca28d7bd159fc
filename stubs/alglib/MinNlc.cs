// Stand-in for the alglib optimization routines, written from how the callers in src/ use them.
// This file holds the minnlc (nonlinearly constrained optimization) part: only the calls made by
// NMpcMotionControl. The problem is
//     min f(x)   s.t.  bndl <= x <= bndu,   nl[i] <= c_i(x) <= nu[i]  (nl[i] == nu[i] is an equality)
// where the user callback fills fi[0] = f(x), fi[1+i] = c_i(x) and their gradients in jac.
// It is solved by a trust-region-safeguarded line-search SQP method:
//  - the Hessian of the Lagrangian is formed by finite differences of the user-supplied gradients,
//    convexified along the equality constraints (rho * Je'Je) and by a modified Cholesky
//    diagonal shift, which keeps it sparse;
//  - each step solves a convex QP with the interior-point solver in DenseQpSolver.cs, falling back
//    to an elastic (l1-penalised) QP when the linearised constraints are inconsistent;
//  - steps are globalised with an l1 merit function, a second-order correction and a box trust
//    region that shrinks when steps are rejected.

public partial class alglib
{
    /// <summary>Callback computing fi[0] = f(arg), fi[1..] = constraint values and jac = their gradients (one row each).</summary>
    public delegate void ndimensional_jac(double[] arg, double[] fi, double[,] jac, object obj);

    /// <summary>Optional progress callback, called after every iteration.</summary>
    public delegate void ndimensional_rep(double[] arg, double func, object obj);

    /// <summary>Optimizer state for minnlc; create with <see cref="minnlccreate"/>.</summary>
    public class minnlcstate
    {
        internal int n;
        internal double[] x0;
        internal double[] bndl;
        internal double[] bndu;
        internal double[] scale;
        internal double[] nl = new double[0];
        internal double[] nu = new double[0];
        internal double epsx;
        internal int maxits;
        internal double[] xsol;
        internal minnlcreport rep = new minnlcreport();
    }

    /// <summary>Report of the last minnlcoptimize run.</summary>
    public class minnlcreport
    {
        /// <summary>SQP iterations performed.</summary>
        public int iterationscount;
        /// <summary>Callback evaluations (including the finite-difference Hessian ones).</summary>
        public int nfev;
        /// <summary>
        /// &gt;0 success: 2 step smaller than epsx, 5 iteration limit reached, 7 no further progress possible.
        /// &lt;0 failure: -3 the constraints could not be satisfied, -8 NaN/Inf from the callback or solver failure.
        /// </summary>
        public int terminationtype;
        /// <summary>Largest box-constraint violation at the returned point.</summary>
        public double bcerr;
        /// <summary>Largest nonlinear-constraint violation at the returned point.</summary>
        public double nlcerr;
        /// <summary>Index (in the nl/nu arrays) of the most violated nonlinear constraint, -1 if none.</summary>
        public int nlcidx;
        /// <summary>Objective value at the returned point.</summary>
        public double f;
    }

    public static void minnlccreate(int n, double[] x, out minnlcstate state)
    {
        if (n < 1) throw new ArgumentException("minnlccreate: n < 1");
        if (x == null || x.Length < n) throw new ArgumentException("minnlccreate: x is too short");
        state = new minnlcstate
        {
            n = n,
            x0 = new double[n],
            bndl = new double[n],
            bndu = new double[n],
            scale = new double[n],
            xsol = new double[n],
        };
        for (int i = 0; i < n; i++)
        {
            if (double.IsNaN(x[i]) || double.IsInfinity(x[i])) throw new ArgumentException("minnlccreate: x is not finite");
            state.x0[i] = x[i];
            state.xsol[i] = x[i];
            state.bndl[i] = double.NegativeInfinity;
            state.bndu[i] = double.PositiveInfinity;
            state.scale[i] = 1.0;
        }
    }

    /// <summary>Sets box constraints; entries may be -inf / +inf. The arrays are copied.</summary>
    public static void minnlcsetbc(minnlcstate state, double[] bndl, double[] bndu)
    {
        int n = state.n;
        if (bndl.Length < n || bndu.Length < n) throw new ArgumentException("minnlcsetbc: arrays are too short");
        for (int i = 0; i < n; i++)
        {
            if (double.IsNaN(bndl[i]) || double.IsPositiveInfinity(bndl[i])) throw new ArgumentException("minnlcsetbc: bad bndl");
            if (double.IsNaN(bndu[i]) || double.IsNegativeInfinity(bndu[i])) throw new ArgumentException("minnlcsetbc: bad bndu");
            state.bndl[i] = bndl[i];
            state.bndu[i] = bndu[i];
        }
    }

    /// <summary>
    /// Sets two-sided nonlinear constraints nl[i] &lt;= fi[1+i] &lt;= nu[i]; an infinite side is absent and
    /// nl[i] == nu[i] gives an equality. The arrays are copied.
    /// </summary>
    public static void minnlcsetnlc2(minnlcstate state, double[] nl, double[] nu)
    {
        if (nl == null || nu == null || nl.Length != nu.Length) throw new ArgumentException("minnlcsetnlc2: nl and nu must have the same length");
        for (int i = 0; i < nl.Length; i++)
        {
            if (double.IsNaN(nl[i]) || double.IsPositiveInfinity(nl[i])) throw new ArgumentException("minnlcsetnlc2: bad nl");
            if (double.IsNaN(nu[i]) || double.IsNegativeInfinity(nu[i])) throw new ArgumentException("minnlcsetnlc2: bad nu");
        }
        state.nl = (double[])nl.Clone();
        state.nu = (double[])nu.Clone();
    }

    /// <summary>Stopping conditions: stop when the scaled step is at most epsx, or after maxits iterations (0 = no limit).</summary>
    public static void minnlcsetcond(minnlcstate state, double epsx, int maxits)
    {
        if (double.IsNaN(epsx) || double.IsInfinity(epsx) || epsx < 0) throw new ArgumentException("minnlcsetcond: bad epsx");
        if (maxits < 0) throw new ArgumentException("minnlcsetcond: maxits < 0");
        state.epsx = epsx;
        state.maxits = maxits;
    }

    /// <summary>Sets variable scales (positive), used by the step-size test and the finite differences.</summary>
    public static void minnlcsetscale(minnlcstate state, double[] s)
    {
        if (s.Length < state.n) throw new ArgumentException("minnlcsetscale: s is too short");
        for (int i = 0; i < state.n; i++)
        {
            if (double.IsNaN(s[i]) || double.IsInfinity(s[i]) || s[i] == 0) throw new ArgumentException("minnlcsetscale: bad scale");
            state.scale[i] = System.Math.Abs(s[i]);
        }
    }

    /// <summary>Selects SQP (the only algorithm of this stand-in).</summary>
    public static void minnlcsetalgosqp(minnlcstate state)
    {
    }

    public static void minnlcoptimize(minnlcstate state, ndimensional_jac jac, ndimensional_rep rep, object obj)
    {
        if (jac == null) throw new ArgumentNullException(nameof(jac));
        var solver = new NlcSqpSolver(state, jac, rep, obj);
        solver.Run();
    }

    public static void minnlcresults(minnlcstate state, out double[] x, out minnlcreport rep)
    {
        x = (double[])state.xsol.Clone();
        rep = state.rep;
    }

    private sealed class NlcSqpSolver
    {
        private readonly minnlcstate _st;
        private readonly ndimensional_jac _cb;
        private readonly ndimensional_rep _rep;
        private readonly object _obj;
        private readonly int _n, _m;
        private readonly double[] _lb, _ub, _nl, _nu, _s;
        private readonly double[] _fiBuf;
        private readonly double[,] _jacBuf;
        private int _nfev;
        private double _rhoAL;   // weight of the Je'Je term added to the current Hessian model
        private double _radius;  // trust-region radius (scaled infinity norm) that bounds each step

        public NlcSqpSolver(minnlcstate st, ndimensional_jac cb, ndimensional_rep rep, object obj)
        {
            _st = st;
            _cb = cb;
            _rep = rep;
            _obj = obj;
            _n = st.n;
            _m = st.nl.Length;
            _lb = st.bndl;
            _ub = st.bndu;
            _nl = st.nl;
            _nu = st.nu;
            _s = st.scale;
            _fiBuf = new double[1 + _m];
            _jacBuf = new double[1 + _m, _n];
        }

        private sealed class Point
        {
            public double[] X;
            public double F;
            public double[] C;
            public double[] G;
            public double[,] J;
        }

        private Point Eval(double[] x)
        {
            Array.Clear(_fiBuf, 0, _fiBuf.Length);
            Array.Clear(_jacBuf, 0, _jacBuf.Length);
            _cb((double[])x.Clone(), _fiBuf, _jacBuf, _obj);
            _nfev++;
            var p = new Point { X = (double[])x.Clone(), F = _fiBuf[0], C = new double[_m], G = new double[_n], J = new double[_m, _n] };
            if (!IsFinite(p.F)) return null;
            for (int j = 0; j < _n; j++)
            {
                p.G[j] = _jacBuf[0, j];
                if (!IsFinite(p.G[j])) return null;
            }
            for (int i = 0; i < _m; i++)
            {
                p.C[i] = _fiBuf[1 + i];
                if (!IsFinite(p.C[i])) return null;
                for (int j = 0; j < _n; j++)
                {
                    p.J[i, j] = _jacBuf[1 + i, j];
                    if (!IsFinite(p.J[i, j])) return null;
                }
            }
            return p;
        }

        /// <summary>Evaluates only the gradient of the Lagrangian g - J'mu (no copies of the Jacobian).</summary>
        private bool EvalGradL(double[] x, double[] mu, double[] gl)
        {
            Array.Clear(_fiBuf, 0, _fiBuf.Length);
            Array.Clear(_jacBuf, 0, _jacBuf.Length);
            _cb((double[])x.Clone(), _fiBuf, _jacBuf, _obj);
            _nfev++;
            for (int j = 0; j < _n; j++) gl[j] = _jacBuf[0, j];
            for (int i = 0; i < _m; i++)
            {
                double mi = mu[i];
                if (mi == 0) continue;
                for (int j = 0; j < _n; j++) gl[j] -= mi * _jacBuf[1 + i, j];
            }
            for (int j = 0; j < _n; j++)
                if (!IsFinite(gl[j])) return false;
            return true;
        }

        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        private bool IsEq(int i) => _nl[i] == _nu[i];

        private double Viol(int i, double c)
        {
            if (IsEq(i)) return System.Math.Abs(c - _nl[i]);
            double v = 0;
            if (c < _nl[i]) v += _nl[i] - c;
            if (c > _nu[i]) v += c - _nu[i];
            return v;
        }

        private double TotalViol(double[] c)
        {
            double v = 0;
            for (int i = 0; i < _m; i++) v += Viol(i, c[i]);
            return v;
        }

        private double[] Clamp(double[] x)
        {
            var r = new double[_n];
            for (int j = 0; j < _n; j++) r[j] = System.Math.Min(System.Math.Max(x[j], _lb[j]), _ub[j]);
            return r;
        }

        /// <summary>Gradient of the Lagrangian g - J'mu.</summary>
        private double[] GradL(Point p, double[] mu)
        {
            var gl = (double[])p.G.Clone();
            for (int i = 0; i < _m; i++)
            {
                if (mu[i] == 0) continue;
                for (int j = 0; j < _n; j++) gl[j] -= mu[i] * p.J[i, j];
            }
            return gl;
        }

        /// <summary>Finite-difference Hessian of the Lagrangian, symmetrised and made positive definite on the free variables.</summary>
        private double[,] Hessian(Point p, double[] mu)
        {
            var B = new double[_n, _n];
            var free = new List<int>();
            for (int j = 0; j < _n; j++)
                if (_lb[j] < _ub[j]) free.Add(j);
            int nf = free.Count;
            if (nf == 0) return B;

            var g0 = GradL(p, mu);
            var cols = new double[nf][];
            var g1 = new double[_n];
            for (int a = 0; a < nf; a++)
            {
                int j = free[a];
                double h = 1e-7 * System.Math.Max(1.0, System.Math.Max(System.Math.Abs(p.X[j]), _s[j]));
                var xp = (double[])p.X.Clone();
                xp[j] += h;
                bool ok = EvalGradL(xp, mu, g1);
                if (!ok)
                {
                    h = -h;
                    xp[j] = p.X[j] + h;
                    ok = EvalGradL(xp, mu, g1);
                }
                cols[a] = new double[nf];
                if (!ok) continue;
                for (int b = 0; b < nf; b++) cols[a][b] = (g1[free[b]] - g0[free[b]]) / h;
            }

            var m = new double[nf, nf];
            for (int a = 0; a < nf; a++)
                for (int b = 0; b < nf; b++)
                    m[a, b] = 0.5 * (cols[a][b] + cols[b][a]);

            // Convexify along the equality constraints first: adding rhoAL * Je'Je changes the QP
            // objective only by a constant on {Je d = r}, so the step is unchanged while the model
            // becomes positive definite whenever the reduced Hessian is (multipliers are corrected
            // for it in SolveQp).
            _rhoAL = 0;
            var jj = new double[nf, nf];
            double jjNorm = 0, mNorm = 0;
            var pos = new int[_n];
            for (int j = 0; j < _n; j++) pos[j] = -1;
            for (int a = 0; a < nf; a++) pos[free[a]] = a;
            var nzIdx = new List<int>();
            for (int i = 0; i < _m; i++)
            {
                if (!IsEq(i)) continue;
                nzIdx.Clear();
                for (int j = 0; j < _n; j++)
                    if (p.J[i, j] != 0 && pos[j] >= 0) nzIdx.Add(j);
                foreach (var ja in nzIdx)
                    foreach (var jb in nzIdx)
                        jj[pos[ja], pos[jb]] += p.J[i, ja] * p.J[i, jb];
            }
            for (int a = 0; a < nf; a++)
                for (int b = 0; b < nf; b++)
                {
                    jjNorm = System.Math.Max(jjNorm, System.Math.Abs(jj[a, b]));
                    mNorm = System.Math.Max(mNorm, System.Math.Abs(m[a, b]));
                }
            if (jjNorm > 0 && !IsPositiveDefinite(m, nf, 1e-8 * System.Math.Max(1.0, mNorm)))
            {
                double unit = System.Math.Max(1.0, mNorm) / jjNorm;
                foreach (var factor in new[] { 1e-2, 1.0, 1e2 })
                {
                    double rho = factor * unit;
                    var trial = new double[nf, nf];
                    for (int a = 0; a < nf; a++)
                        for (int b = 0; b < nf; b++) trial[a, b] = m[a, b] + rho * jj[a, b];
                    if (IsPositiveDefinite(trial, nf, 1e-8 * System.Math.Max(1.0, mNorm)))
                    {
                        _rhoAL = rho;
                        m = trial;
                        break;
                    }
                }
            }

            // Make it positive definite without losing its sparsity: a modified Cholesky
            // factorisation (Gill-Murray-Wright) gives the smallest diagonal correction E for which
            // m + E factorises with bounded factors; E is zero when m is comfortably positive definite.
            var e = ModifiedCholeskyShift(m, nf);
            for (int a = 0; a < nf; a++)
            {
                for (int b = 0; b < nf; b++) B[free[a], free[b]] = m[a, b];
                B[free[a], free[a]] += e[a];
            }
            return B;
        }

        /// <summary>Cholesky test of m with pivots required to exceed floor.</summary>
        private static bool IsPositiveDefinite(double[,] m, int n, double floor)
        {
            var l = new double[n, n];
            for (int j = 0; j < n; j++)
            {
                double d = m[j, j];
                for (int k = 0; k < j; k++) d -= l[j, k] * l[j, k];
                if (!(d > floor)) return false;
                double ljj = System.Math.Sqrt(d);
                l[j, j] = ljj;
                for (int i = j + 1; i < n; i++)
                {
                    double v = m[i, j];
                    for (int k = 0; k < j; k++) v -= l[i, k] * l[j, k];
                    l[i, j] = v / ljj;
                }
            }
            return true;
        }

        private static double[] ModifiedCholeskyShift(double[,] a, int n)
        {
            double gamma = 0, xi = 0;
            for (int i = 0; i < n; i++)
            {
                gamma = System.Math.Max(gamma, System.Math.Abs(a[i, i]));
                for (int j = 0; j < n; j++)
                    if (i != j) xi = System.Math.Max(xi, System.Math.Abs(a[i, j]));
            }
            double eps = 2.2e-16;
            double beta2 = System.Math.Max(gamma, System.Math.Max(n > 1 ? xi / System.Math.Sqrt(n * (double)n - 1) : 0, eps));
            double delta = 1e-8 * System.Math.Max(gamma + xi, 1.0);
            var l = new double[n, n];
            var d = new double[n];
            var c = new double[n];
            var shift = new double[n];
            for (int j = 0; j < n; j++)
            {
                double cjj = a[j, j];
                for (int k = 0; k < j; k++) cjj -= d[k] * l[j, k] * l[j, k];
                double theta = 0;
                for (int i = j + 1; i < n; i++)
                {
                    double v = a[i, j];
                    for (int k = 0; k < j; k++)
                    {
                        double ljk = l[j, k];
                        if (ljk != 0) v -= d[k] * l[i, k] * ljk;
                    }
                    c[i] = v;
                    theta = System.Math.Max(theta, System.Math.Abs(v));
                }
                double dj = System.Math.Max(System.Math.Abs(cjj), System.Math.Max(theta * theta / beta2, delta));
                d[j] = dj;
                shift[j] = dj - cjj;
                for (int i = j + 1; i < n; i++) l[i, j] = c[i] / dj;
            }
            return shift;
        }

        private sealed class Step
        {
            public double[] D;
            public double[] Mu;
            public double LinViol;
            public bool Ok;
            public bool Elastic;
        }

        /// <summary>
        /// Solves the SQP subproblem min 0.5 d'Bd + g'd s.t. linearised constraints around cc and the
        /// shifted box. If the linearisation is inconsistent, an elastic version with l1-penalised
        /// slacks is solved instead.
        /// </summary>
        private Step SolveSubproblem(Point p, double[] cc, double[,] B, double elasticWeight)
        {
            var step = SolveQp(p, cc, B, false, elasticWeight);
            if (!step.Ok) step = SolveQp(p, cc, B, true, elasticWeight);
            return step;
        }

        private Step SolveQp(Point p, double[] cc, double[,] B, bool elastic, double elasticWeight)
        {
            // row kinds: 0 eq, 1 lower, 2 upper
            var kinds = new List<(int con, int kind)>();
            for (int i = 0; i < _m; i++)
            {
                if (IsEq(i)) kinds.Add((i, 0));
                else
                {
                    if (!double.IsInfinity(_nl[i])) kinds.Add((i, 1));
                    if (!double.IsInfinity(_nu[i])) kinds.Add((i, 2));
                }
            }
            int nSlack = 0;
            if (elastic)
                foreach (var k in kinds) nSlack += k.kind == 0 ? 2 : 1;
            int nt = _n + nSlack;

            var prob = new QpProblem { N = nt, H = new double[nt, nt], C = new double[nt], Lb = new double[nt], Ub = new double[nt] };
            for (int a = 0; a < _n; a++)
            {
                for (int b = 0; b < _n; b++) prob.H[a, b] = B[a, b];
                prob.C[a] = p.G[a];
                // shifted box, intersected with the trust region |d_a| <= radius * s_a
                prob.Lb[a] = System.Math.Max(_lb[a] - p.X[a], -_radius * _s[a]);
                prob.Ub[a] = System.Math.Min(_ub[a] - p.X[a], _radius * _s[a]);
                if (_lb[a] == _ub[a])
                {
                    prob.Lb[a] = 0;
                    prob.Ub[a] = 0;
                }
            }
            for (int a = _n; a < nt; a++)
            {
                prob.C[a] = elasticWeight;
                prob.Lb[a] = 0;
                prob.Ub[a] = double.PositiveInfinity;
            }

            var eqIndex = new List<int>();
            var inIndex = new List<(int con, int sign)>();
            int slack = _n;
            foreach (var (i, kind) in kinds)
            {
                var idx = new List<int>();
                var val = new List<double>();
                double sign = kind == 2 ? -1.0 : 1.0;
                for (int j = 0; j < _n; j++)
                {
                    if (p.J[i, j] != 0)
                    {
                        idx.Add(j);
                        val.Add(sign * p.J[i, j]);
                    }
                }
                double rhs = kind == 2 ? cc[i] - _nu[i] : _nl[i] - cc[i];
                if (elastic)
                {
                    if (kind == 0)
                    {
                        idx.Add(slack++); val.Add(1.0);
                        idx.Add(slack++); val.Add(-1.0);
                    }
                    else
                    {
                        idx.Add(slack++); val.Add(1.0);
                    }
                }
                var row = new QpRow(idx.ToArray(), val.ToArray(), rhs);
                if (kind == 0)
                {
                    prob.Eq.Add(row);
                    eqIndex.Add(i);
                }
                else
                {
                    prob.Ineq.Add(row);
                    inIndex.Add((i, kind == 2 ? -1 : 1));
                }
            }

            var r = DenseQpSolver.Solve(prob, 1e-9);
            var step = new Step { Ok = r.Status >= 0, Elastic = elastic, D = new double[_n], Mu = new double[_m] };
            if (!step.Ok) return step;
            Array.Copy(r.X, step.D, _n);
            for (int e = 0; e < eqIndex.Count; e++)
            {
                // undo the shift caused by the rhoAL * Je'Je term of the model
                int i = eqIndex[e];
                double jd = 0;
                if (_rhoAL != 0)
                    for (int j = 0; j < _n; j++) jd += p.J[i, j] * r.X[j];
                step.Mu[i] += r.EqMult[e] - _rhoAL * jd;
            }
            for (int q = 0; q < inIndex.Count; q++) step.Mu[inIndex[q].con] += inIndex[q].sign * r.IneqMult[q];

            double lin = 0;
            for (int i = 0; i < _m; i++)
            {
                double v = cc[i];
                for (int j = 0; j < _n; j++) v += p.J[i, j] * step.D[j];
                lin += Viol(i, v);
            }
            step.LinViol = lin;
            return step;
        }

        public void Run()
        {
            var st = _st;
            int term = 0;
            int it = 0;
            for (int i = 0; i < _m; i++)
            {
                if (_nl[i] > _nu[i]) term = -3;
            }
            for (int j = 0; j < _n; j++)
            {
                if (_lb[j] > _ub[j]) term = -3;
            }
            double epsx = st.epsx > 0 ? st.epsx : 1e-9;
            int maxits = st.maxits > 0 ? st.maxits : 1000;

            var x = Clamp(st.x0);
            Point p = term == 0 ? Eval(x) : null;
            if (term == 0 && p == null) term = -8;

            var mu = new double[_m];
            double rho = 0;
            double plainMuNorm = 0;
            double[,] hessian = null;
            Point hessianPoint = null;
            if (p != null)
            {
                double xNorm = 0;
                for (int j = 0; j < _n; j++) xNorm = System.Math.Max(xNorm, System.Math.Abs(p.X[j]) / _s[j]);
                _radius = 10 * System.Math.Max(1.0, xNorm);
            }
            while (term == 0)
            {
                if (it >= maxits)
                {
                    term = 5;
                    break;
                }
                // the model Hessian is kept while retrying from the same point
                if (!ReferenceEquals(hessianPoint, p))
                {
                    hessian = Hessian(p, mu);
                    hessianPoint = p;
                }
                var B = hessian;
                double gNorm = 0;
                foreach (var v in p.G) gNorm = System.Math.Max(gNorm, System.Math.Abs(v));
                // Penalty on the elastic slacks; based on the gradient and on multipliers of
                // consistent subproblems only, so that it does not feed on its own multipliers.
                double elasticWeight = System.Math.Max(1e3 * System.Math.Max(1.0, gNorm), 10 * plainMuNorm);
                var step = SolveSubproblem(p, p.C, B, elasticWeight);
                if (!step.Ok)
                {
                    // The subproblem could not be solved: retry in a smaller trust region.
                    _radius *= 0.1;
                    if (_radius <= epsx)
                    {
                        term = -8;
                        break;
                    }
                    continue;
                }
                it++;

                double stepNorm = 0;
                for (int j = 0; j < _n; j++) stepNorm = System.Math.Max(stepNorm, System.Math.Abs(step.D[j]) / _s[j]);
                bool atRadius = stepNorm >= 0.999 * _radius;

                double muNorm = 0;
                foreach (var v in step.Mu) muNorm = System.Math.Max(muNorm, System.Math.Abs(v));
                if (!step.Elastic) plainMuNorm = muNorm;
                double need = 1.5 * muNorm + 1e-8 * (1 + System.Math.Abs(p.F));
                if (rho < need) rho = System.Math.Max(need, 2 * rho);

                double v0 = TotalViol(p.C);
                double phi0 = p.F + rho * v0;
                double gd = 0;
                for (int j = 0; j < _n; j++) gd += p.G[j] * step.D[j];
                double D = gd + rho * (step.LinViol - v0);

                // line search on the l1 merit function, with one second-order correction
                Point accepted = null;
                double alpha = 1.0;
                bool fullStep = false;
                bool socTried = false;
                while (alpha >= 1e-10)
                {
                    var xt = new double[_n];
                    for (int j = 0; j < _n; j++) xt[j] = x[j] + alpha * step.D[j];
                    xt = Clamp(xt);
                    var pt = Eval(xt);
                    double phit = pt == null ? double.PositiveInfinity : pt.F + rho * TotalViol(pt.C);
                    if (Sufficient(phit, phi0, alpha, D))
                    {
                        accepted = pt;
                        fullStep = alpha == 1.0;
                        break;
                    }
                    if (alpha == 1.0 && !socTried && pt != null && _m > 0)
                    {
                        socTried = true;
                        // linearisation shifted by the constraint values seen at the trial point
                        var cs = new double[_m];
                        for (int i = 0; i < _m; i++)
                        {
                            double jd = 0;
                            for (int j = 0; j < _n; j++) jd += p.J[i, j] * step.D[j];
                            cs[i] = pt.C[i] - jd;
                        }
                        var soc = SolveSubproblem(p, cs, B, elasticWeight);
                        if (soc.Ok)
                        {
                            var xs = new double[_n];
                            for (int j = 0; j < _n; j++) xs[j] = x[j] + soc.D[j];
                            xs = Clamp(xs);
                            var ps = Eval(xs);
                            double phis = ps == null ? double.PositiveInfinity : ps.F + rho * TotalViol(ps.C);
                            if (Sufficient(phis, phi0, 1.0, D))
                            {
                                accepted = ps;
                                fullStep = true;
                                break;
                            }
                        }
                    }
                    alpha *= 0.5;
                }

                if (accepted == null)
                {
                    // No merit decrease along the step: retry with a smaller trust region, and stop
                    // once the region is below the step tolerance.
                    if (stepNorm <= epsx)
                    {
                        term = 2;
                        break;
                    }
                    _radius = 0.1 * System.Math.Min(_radius, stepNorm);
                    if (_radius <= epsx)
                    {
                        term = 7;
                        break;
                    }
                    continue;
                }

                // trust-region update: shrink to the length actually accepted, grow after a full
                // step that was limited by the region
                if (!fullStep)
                    _radius = System.Math.Max(alpha * stepNorm, 0.1 * _radius);
                else if (atRadius)
                    _radius *= 4;

                double taken = 0;
                for (int j = 0; j < _n; j++) taken = System.Math.Max(taken, System.Math.Abs(accepted.X[j] - x[j]) / _s[j]);
                x = accepted.X;
                p = accepted;
                for (int i = 0; i < _m; i++) mu[i] += alpha * (step.Mu[i] - mu[i]);
                _rep?.Invoke((double[])x.Clone(), p.F, _obj);

                if (!atRadius && (stepNorm <= epsx || (fullStep && taken <= epsx)))
                {
                    term = 2;
                    break;
                }
            }

            // report
            var rep = new minnlcreport { iterationscount = it, nfev = _nfev, nlcidx = -1 };
            if (p != null)
            {
                st.xsol = (double[])p.X.Clone();
                rep.f = p.F;
                double worst = 0;
                double cScale = 1;
                for (int i = 0; i < _m; i++)
                {
                    double v = Viol(i, p.C[i]);
                    cScale = System.Math.Max(cScale, System.Math.Abs(p.C[i]));
                    if (v > worst)
                    {
                        worst = v;
                        rep.nlcidx = i;
                    }
                }
                rep.nlcerr = worst;
                double bc = 0;
                for (int j = 0; j < _n; j++) bc = System.Math.Max(bc, System.Math.Max(_lb[j] - p.X[j], p.X[j] - _ub[j]));
                rep.bcerr = bc;
                // Converged to a point that still violates the constraints: a local infeasibility.
                if (term == 2 && worst > 1e-5 * cScale) term = -3;
            }
            else
            {
                st.xsol = Clamp(st.x0);
            }
            rep.terminationtype = term;
            st.rep = rep;
        }

        private static bool Sufficient(double phit, double phi0, double alpha, double D)
        {
            if (double.IsInfinity(phit) || double.IsNaN(phit)) return false;
            if (D < 0) return phit <= phi0 + 1e-4 * alpha * D;
            return phit < phi0 - 1e-12 * System.Math.Abs(phi0);
        }
    }
}
