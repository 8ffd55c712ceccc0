/*
 * Like DALRIVIKActionService, this holds only a static logger and an empty constructor, with no
 * other members.
 */
using CDCOCTILib.Domain.Entities;
using CDCOCTILib.Domain.Aggregates;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using SWBase.NET;

namespace CDCOCTILib.Domain.Services
{
    public class DALRIVIKConfigService
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public DALRIVIKConfigService()
        {
        }
    }
}
