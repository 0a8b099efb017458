// Stand-in for the host's services that the CCD header sections call: the care plan service and its DTOs,
// and the host namespaces that the sections import without using any of their members (one empty type
// each, so that the imports resolve).
using System;
using System.Collections.Generic;
using System.Linq;
using AppService.Core.Models.CarePlan;
using cyviRix.FrameworkBO.Interfaces.CarePlan;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace AppService.Core.Models.CarePlan
{
    public class CareTeamMemberDto
    {
        public Guid PersonUid { get; set; }
    }

    public class CarePlanDto
    {
        public List<CareTeamMemberDto> CareTeamMembers { get; set; } = new List<CareTeamMemberDto>();
    }
}

namespace cyviRix.FrameworkBO.Interfaces.CarePlan
{
    public interface ICarePlanService
    {
        CarePlanDto GetCarePlan(ObjectContext objectContext, Guid patientUid, Guid carePlanUid, object options = null);
    }
}

namespace cyviRix.FrameworkBO.CarePlan
{
    /// <summary>A patient's care plan (PatientCP_CarePlan) with the persons of its team (PatientCP_CareTeam).</summary>
    public class CarePlanService : ICarePlanService
    {
        public CarePlanDto GetCarePlan(ObjectContext objectContext, Guid patientUid, Guid carePlanUid, object options = null)
        {
            var plan = new PatientCP_CarePlanFactory(objectContext).FindFirst("PatientUid = {0} AND PatientCP_CarePlanUid = {1}", patientUid, carePlanUid);
            if (plan == null) return null;
            var team = new PatientCP_CareTeamFactory(objectContext).Find("PatientCP_CarePlanUid", carePlanUid);
            return new CarePlanDto
            {
                CareTeamMembers = team.Where(t => t.PersonUid.HasValue).Select(t => new CareTeamMemberDto { PersonUid = t.PersonUid.Value }).ToList()
            };
        }
    }
}

namespace cyviRix.Framework.Utility { public static class StringExtensions { } }
namespace Neo.Core.Util { internal static class Namespace { } }
namespace cyviRix.Framework.PersistentObjects { internal static class Namespace { } }
namespace cyviRix.Framework.BusinessObject.Interface.Person.Patient { internal static class Namespace { } }
namespace cyviRix.Framework.BusinessObject.Person.Visit { internal static class Namespace { } }
namespace cyviRix.Framework.BusinessObject.Qrda { internal static class Namespace { } }
namespace cyviRix.Framework.BusinessObject.Task.MedApp { internal static class Namespace { } }
namespace cyviRix.Fwk.BusinessObject.MedApp { internal static class Namespace { } }
namespace cyviRix.Fwk.BusinessObject.Task { internal static class Namespace { } }
namespace cyviRix.Fwk.Interface.Billing { internal static class Namespace { } }
namespace Framework.BusinessObject.Venue { internal static class Namespace { } }
namespace Neo.ApplicationFramework.Interfaces { internal static class Namespace { } }
