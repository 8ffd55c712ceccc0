/*
 * Holds the CRM's commands as a plain list. ExistsByCommandId tells whether any command carries a
 * given id, comparing the strings exactly and case-sensitively. AddToList only appends, so
 * duplicate commands are kept.
 */
using System.Collections.Generic;
using OpenCTILibrary.Domain.Entities;

namespace OpenCTILibrary.Domain.Aggregates
{
    public class OpenCTICommands : List<OpenCTICommand>
    {
        public OpenCTICommands()
        {
        }

        public OpenCTICommands(IEnumerable<OpenCTICommand> collection)
        {
            AddRange(collection);
        }

        public bool ExistsByCommandId(string commandId)
        {
            return Exists(c => c.CommandId == commandId);
        }

        public void AddToList(OpenCTICommand command)
        {
            Add(command);
        }
    }
}
