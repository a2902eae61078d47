/*
 * Carries the native optimizer's outcome: a result code, the iteration count, and the starting and
 * ending cost.
 */
namespace MVIR.NativeWrappers
{
    public struct NativeResult
    {
        public int Type;

        public int IterationCount;

        public double InitialCost;

        public double FinalCost;

        /// <summary>
        /// A run counts as converged only when Type is exactly 1; every other code, including 0,
        /// gives false.
        /// </summary>
        public bool IsConverged
        {
            get
            {
                return Type == 1;
            }
        }
    }
}
