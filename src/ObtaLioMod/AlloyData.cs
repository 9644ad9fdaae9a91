/*
 * Holds a recipe mapping each string key to an array of numbers.
 */
using System.Collections.Generic;

namespace ObtaLio
{
    public class AlloyData
    {
        public Dictionary<string, double[]> Recipe { get; set; }
        
        public AlloyData()
        {
        }
    }
}
