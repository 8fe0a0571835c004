/*
 * Enumerations for data sources, item processing states and action kinds.
 */
namespace Converter.Common
{
    public enum DataSources
    {
        Xml1S,
        OurFormat,
        Xml,
        Excel,
        Access,
        Dbase,
        DelimitedText,
        SqlServer,
        Other
    }
    
    public enum ItemStates
    {
        Awaiting,
        Proceeding,
        Done,
        Error,
        /// <summary>
        /// These four names alias the first four states and share their values, so each pair
        /// compares equal.
        /// </summary>
        ReadyForWork = Awaiting,
        Working = Proceeding,
        WorkedWithoutError = Done,
        WorkedWithError = Error
    }

    public enum ActionTypes
    {
        Import,
        Query
    }
}
