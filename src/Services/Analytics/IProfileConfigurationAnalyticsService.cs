using System;

namespace synchronizer.Services.Analytics
{
    /// <summary>
    /// Profile configuration wizard analytics.
    /// To be used from the WizardController and its subcontrollers.
    /// </summary>
    public interface IProfileConfigurationAnalyticsService
    {
        /// <summary>
        /// To be called from the GET action of the main View.
        /// </summary>
        void WizardStarted();

        /// <summary>
        /// To be called by each of the steps when they are done.
        /// </summary>
        /// <param name="stepId">From the mapping configuration json.</param>
        /// <param name="duration">How log user spent wih that step.</param>
        void StepFinished(string stepId, TimeSpan duration);

        /// <summary>
        /// To be called by the 5th step's Done method in the WizardController.
        /// </summary>
        void WizardFinished();

        /// <summary>
        /// To be called from the default Create method.
        /// </summary>
        void ManualProfileCreate();

        /// <summary>
        /// To be called from the default Edit method.
        /// </summary>
        void ManualProfileEdit();

        /// <summary>
        /// TO be called  from the DefaultMappingController's Save method.
        /// </summary>
        void FieldsMapped(string fieldsPair);

        /// <summary>
        /// TO be called  from the DefaultMappingController's Remove method.
        /// </summary>
        void FieldsUnmapped(string fieldsPair);

        /// <summary>
        /// Events for the links mapping page, with no payload.
        /// </summary>
        void LinksMapped();

        void LinksUnmapped();

        void LinksViewed();
    }
}
