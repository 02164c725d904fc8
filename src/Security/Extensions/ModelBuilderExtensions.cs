/*
 * Encrypts marked string columns in the model. It adds a value converter to every string property
 * that has [ProtectedPersonalDataAttribute], for all entity types already registered in the
 * ModelBuilder. For this reason it should run after the entities are configured. It does nothing
 * when the settings are absent or disabled.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Options;
using System;
using System.Reflection;

namespace DRALAVAN.Lib.Data.DbUtility.Security.Extensions
{
    public static class ModelBuilderExtensions
    {
        public static void UseProtectedPersonalData(this ModelBuilder modelBuilder, DbContext context)
        {
            // Settings and the protector come from the context's own service provider. Both
            // therefore have to be registered where the DbContext resolves its services.
            var settings = context.GetService<IOptions<ProtectedUserDataSettings>>()?.Value;

            if (settings == null || !settings.Enabled)
            {
                return;
            }

            var protector = context.GetService<IPersonalDataProtector>();

            if (protector == null)
            {
                throw new InvalidOperationException("无法解析 'IPersonalDataProtector' 服务。 请确保你已经在 DI 容器中正确注册了个人数据加密服务 (例如，通过 AddIdentity)。");
            }

            // 扫描所有实体类型
            var converter = new ProtectedDataConverter(protector);
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                // 扫描实体的所有属性
                foreach (var property in entityType.GetProperties())
                {
                    // 确保属性是 string 类型
                    if (property.ClrType != typeof(string))
                    {
                        continue;
                    }

                    // 检查属性是否标记了 [ProtectedPersonalData]
                    if (property.PropertyInfo?.GetCustomAttribute<ProtectedPersonalDataAttribute>() != null)
                    {
                        // 应用全局值转换器
                        modelBuilder
                            .Entity(entityType.Name)
                            .Property(property.Name)
                            .HasConversion(converter);
                    }
                }
            }
        }
    }
}
