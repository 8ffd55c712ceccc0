/*
 * Holds only a static logger and an empty constructor; the class has no other members and performs
 * no actions.
 */
using System.Reflection;
using CDCOCTILib.Domain.Entities;
using CDCOCTILib.Domain.Aggregates;
using CDCOCTILib.Impl;
using OpenCTILibrary.Domain.Entities;

namespace CDCOCTILib.Domain.Services
{
    public class DALRIVIKActionService
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public DALRIVIKActionService()
        {
        }
    }
}
