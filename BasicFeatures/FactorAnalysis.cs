/*
 * Declares an empty, non-exported class with only a default constructor.
 */
using EVRENO;
using EVRENO.Contracts;

namespace BasicFeatures
{
    public class FactorAnalysis
    {
        public FactorAnalysis()
        {
        }
    }
}
