/*
 * Adapts an IPersonalDataProtector into an EF Core string value converter, so mapped properties
 * are protected when written and unprotected when read.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Linq.Expressions;

namespace DRALAVAN.Lib.Data.DbUtility.Security
{
    public class ProtectedDataConverter : ValueConverter<string, string>
    {
        public ProtectedDataConverter(IPersonalDataProtector protector, ConverterMappingHints mappingHints = null) : base(v => protector.Protect(v), v => protector.Unprotect(v), mappingHints)
        {
        }
    }
}
