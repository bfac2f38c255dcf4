using System;
using LocalizeMe;

namespace EVRENO.Contracts
{
    /// <summary>
    /// getLocCatalog passes the catalog by ref and reports through its bool whether one could be
    /// returned, so callers check the result before using cat.
    /// </summary>
    public interface LocalizeInterface
    {
        /// <summary>
        /// gets the catalog root folder
        /// </summary>
        /// <returns>Element name</returns>
        String getCatalogFolder();

        /// <summary>
        /// Set's the localization catalog
        /// </summary>
        /// <param name="cat">The catalog to be set</param>
        void setLocCatalog(LocalizationStorageCataloge cat);

        /// <summary>
        /// Gets the localization catalog
        /// </summary>
        /// <param name="cat">The localization catalog</param>
        /// <returns>If the catalog can be returned</returns>
        Boolean getLocCatalog(ref LocalizationStorageCataloge cat);
    }
}
