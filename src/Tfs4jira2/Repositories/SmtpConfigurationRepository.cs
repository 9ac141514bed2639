/*
 * Keeps one SMTP configuration row in the database and treats the first row found as the
 * configuration. Saving inserts the given object when no row exists, giving it the name "Default"
 * if it has none, and otherwise copies its values onto the existing row. Entity validation runs
 * before the write, and its messages are turned into a single exception. Each call uses its own
 * context.
 */
using System;
using System.Data.Entity.Validation;
using System.Linq;
using LanguageExt;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Extensions;
using synchronizer.Tfs4jira2.Exceptions;

namespace synchronizer.Tfs4jira2.Repositories
{
    public class SmtpConfigurationRepository
    {
        public Option<SmtpConfiguration> Get()
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                // A missing row yields `None` through the conversion of null to `Option`.
                return dbContext.SmtpConfigurations.FirstOrDefault();
            }
        }

        public SmtpConfiguration Save( SmtpConfiguration configuration )
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                // Any row beyond the first is ignored, so the input is never added as a second
                // configuration.
                var existingConfiguration = dbContext.SmtpConfigurations.FirstOrDefault();
                if (existingConfiguration == null)
                {
                    if (configuration.Name.IsNullOrEmpty())
                    {
                        configuration.Name = "Default";
                    }
                    dbContext.SmtpConfigurations.Add(configuration);
                }
                else
                {
                    existingConfiguration.UpdateWithOtherConfiguration(configuration);
                }

                // Validation runs before `SaveChanges`, so invalid values throw a
                // `ValidationException` listing every failing property and nothing is written.
                var errors = dbContext.GetValidationErrors();
                if (errors.Any())
                {
                    throw new ValidationException(ExtractErrorMessage(errors));
                }

                dbContext.SaveChanges();
                // The stored row is read again, so the caller gets the persisted entity with its
                // generated id.
                return dbContext.SmtpConfigurations.FirstOrDefault();
            }
        }

        public void Delete( int configId )
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                var entityForDeletion = dbContext.SmtpConfigurations.Find(configId);
                if (entityForDeletion == null)
                {
                    // Unlike the mapping repositories, a missing id here throws instead of
                    // returning false.
                    throw new Exception("SmtpConfiguration you wanted to delete was not found");
                }
                dbContext.SmtpConfigurations.Remove(entityForDeletion);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Flattens all entity results into "PropertyName - ErrorMessage" pairs separated by ", ".
        /// </summary>
        private string ExtractErrorMessage(System.Collections.Generic.IEnumerable<DbEntityValidationResult> validationErrors)
        {
            return validationErrors.SelectMany(
                    error => error.ValidationErrors.Select(
                        validationError => $"{validationError.PropertyName} - {validationError.ErrorMessage}"
                    )
                )
                .JoinStrings(", ");
        }
    }
}
