// Stand-in for the alglib optimization routines, written from how the callers in src/ use them.
// This file holds the minqp (dense convex quadratic programming) part: only the calls made by
// MpcMotionControl and MpcMotionControlObstacle. The problem is
//     min 0.5 x'Ax + b'x   s.t.  C[:,0..n-1] x (<=,=,>=) C[:,n]  (sense from CT),  bndl <= x <= bndu
// and it is solved exactly by the interior-point solver in DenseQpSolver.cs.

public partial class alglib
{
    /// <summary>Optimizer state for minqp; create with <see cref="minqpcreate"/>.</summary>
    public class minqpstate
    {
        internal int n;
        internal double[,] a;
        internal double[] b;
        internal double[] bndl;
        internal double[] bndu;
        internal double[,] c;
        internal int[] ct;
        internal int k;
        internal double eps;
        internal double[] xsol;
        internal minqpreport rep = new minqpreport();
    }

    /// <summary>Report of the last minqpoptimize run.</summary>
    public class minqpreport
    {
        /// <summary>Interior-point iterations.</summary>
        public int inneriterationscount;
        /// <summary>Always 1 (one interior-point run).</summary>
        public int outeriterationscount;
        /// <summary>Matrix-vector products (not tracked, 0).</summary>
        public int nmv;
        /// <summary>KKT factorizations performed.</summary>
        public int ncholesky;
        /// <summary>
        /// &gt;0 success (2 converged, 7 converged to a looser tolerance),
        /// -3 infeasible constraints, -4 unbounded / not converged, -9 numerical failure.
        /// </summary>
        public int terminationtype;
        /// <summary>Objective value 0.5 x'Ax + b'x at the returned point.</summary>
        public double f;
    }

    public static void minqpcreate(int n, out minqpstate state)
    {
        if (n < 1) throw new ArgumentException("minqpcreate: n < 1");
        state = new minqpstate
        {
            n = n,
            a = new double[n, n],
            b = new double[n],
            bndl = new double[n],
            bndu = new double[n],
            c = new double[0, n + 1],
            ct = new int[0],
            k = 0,
            xsol = new double[n],
        };
        for (int i = 0; i < n; i++)
        {
            state.bndl[i] = double.NegativeInfinity;
            state.bndu[i] = double.PositiveInfinity;
        }
    }

    /// <summary>Sets the quadratic term A; only the upper (isupper) or lower triangle of a is read.</summary>
    public static void minqpsetquadraticterm(minqpstate state, double[,] a, bool isupper)
    {
        int n = state.n;
        if (a.GetLength(0) < n || a.GetLength(1) < n) throw new ArgumentException("minqpsetquadraticterm: a is too small");
        for (int i = 0; i < n; i++)
        {
            for (int j = i; j < n; j++)
            {
                double v = isupper ? a[i, j] : a[j, i];
                CheckFinite(v, "minqpsetquadraticterm");
                state.a[i, j] = v;
                state.a[j, i] = v;
            }
        }
    }

    public static void minqpsetlinearterm(minqpstate state, double[] b)
    {
        if (b.Length < state.n) throw new ArgumentException("minqpsetlinearterm: b is too short");
        for (int i = 0; i < state.n; i++)
        {
            CheckFinite(b[i], "minqpsetlinearterm");
            state.b[i] = b[i];
        }
    }

    /// <summary>
    /// Sets linear constraints: row i of c holds n coefficients followed by the right-hand side;
    /// ct[i] &lt; 0 means row·x &lt;= rhs, 0 means equality, &gt; 0 means row·x &gt;= rhs.
    /// </summary>
    public static void minqpsetlc(minqpstate state, double[,] c, int[] ct)
    {
        int k = c.GetLength(0);
        if (ct.Length != k) throw new ArgumentException("minqpsetlc: rows of c and length of ct differ");
        minqpsetlc(state, c, ct, k);
    }

    public static void minqpsetlc(minqpstate state, double[,] c, int[] ct, int k)
    {
        int n = state.n;
        if (k < 0 || c.GetLength(0) < k || ct.Length < k) throw new ArgumentException("minqpsetlc: k is out of range");
        if (k > 0 && c.GetLength(1) < n + 1) throw new ArgumentException("minqpsetlc: c must have n+1 columns");
        state.c = new double[k, n + 1];
        state.ct = new int[k];
        for (int i = 0; i < k; i++)
        {
            for (int j = 0; j <= n; j++)
            {
                CheckFinite(c[i, j], "minqpsetlc");
                state.c[i, j] = c[i, j];
            }
            state.ct[i] = ct[i];
        }
        state.k = k;
    }

    /// <summary>Sets box constraints; entries may be -inf / +inf.</summary>
    public static void minqpsetbc(minqpstate state, double[] bndl, double[] bndu)
    {
        int n = state.n;
        if (bndl.Length < n || bndu.Length < n) throw new ArgumentException("minqpsetbc: arrays are too short");
        for (int i = 0; i < n; i++)
        {
            if (double.IsNaN(bndl[i]) || double.IsPositiveInfinity(bndl[i])) throw new ArgumentException("minqpsetbc: bad bndl");
            if (double.IsNaN(bndu[i]) || double.IsNegativeInfinity(bndu[i])) throw new ArgumentException("minqpsetbc: bad bndu");
            state.bndl[i] = bndl[i];
            state.bndu[i] = bndu[i];
        }
    }

    /// <summary>Selects the dense interior-point solver; eps = 0 picks the default tolerance.</summary>
    public static void minqpsetalgodenseipm(minqpstate state, double eps)
    {
        if (double.IsNaN(eps) || eps < 0) throw new ArgumentException("minqpsetalgodenseipm: eps must be >= 0");
        state.eps = eps;
    }

    public static void minqpoptimize(minqpstate state)
    {
        int n = state.n;
        var p = new QpProblem
        {
            N = n,
            H = state.a,
            C = state.b,
            Lb = state.bndl,
            Ub = state.bndu,
        };
        var coef = new double[n];
        for (int i = 0; i < state.k; i++)
        {
            for (int j = 0; j < n; j++) coef[j] = state.c[i, j];
            double rhs = state.c[i, n];
            if (state.ct[i] == 0) p.Eq.Add(QpRow.FromDense(coef, rhs));
            else if (state.ct[i] > 0) p.Ineq.Add(QpRow.FromDense(coef, rhs));
            else p.Ineq.Add(QpRow.FromDense(coef, rhs, -1.0));
        }

        var r = DenseQpSolver.Solve(p, state.eps > 0 ? System.Math.Min(state.eps, 1e-6) : 1e-9);
        state.xsol = r.X;
        state.rep = new minqpreport
        {
            inneriterationscount = r.Iterations,
            outeriterationscount = 1,
            nmv = 0,
            ncholesky = r.Factorizations,
            f = r.F,
            terminationtype = r.Status switch
            {
                0 => 2,
                1 => 7,
                -1 => -3,
                -2 => -4,
                _ => -9,
            },
        };
    }

    public static void minqpresults(minqpstate state, out double[] x, out minqpreport rep)
    {
        x = (double[])state.xsol.Clone();
        rep = state.rep;
    }

    private static void CheckFinite(double v, string where)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) throw new ArgumentException(where + ": value is not finite");
    }
}
