/*
 * Registers AutoMapper maps between Report and ReportDto in both directions; each direction
 * computes TypeDescription from ReportType's Farsi label instead of copying it.
 */
using AutoMapper;
using AlreLix.Ef;

namespace AlreLix.Reports
{
    public class ReportProfile: Profile
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ReportProfile()
        {
            CreateMap<Report, ReportDto>()
                .ForMember(d => d.TypeDescription, opt => opt.MapFrom(s => s.ReportType.ToFarsiDescription()))
                .ReverseMap()
                .ForMember(d => d.TypeDescription, opt => opt.MapFrom(s=>s.ReportType.ToFarsiDescription()));
        }
    }
}
