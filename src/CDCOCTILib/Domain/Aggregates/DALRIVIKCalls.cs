/*
 * A list of DALRIVIKCall items with a constructor that copies a given sequence into it.
 */
using System.Collections.Generic;
using CDCOCTILib.Domain.Entities;

namespace CDCOCTILib.Domain.Aggregates
{
    public class DALRIVIKCalls : List<DALRIVIKCall>
    {
        public DALRIVIKCalls()
        {
        }

        public DALRIVIKCalls(IEnumerable<DALRIVIKCall> collection)
        {
            AddRange(collection);
        }
    }
}
