/*
 * Plain data holder for a filter's name, its OrgFilterName value and its extension, with no logic.
 */
namespace FENSAVEX.Models
{
    class FilterModel
    {

        public string OrgFilterName
        {
            get;
            set;
        }
        public string FilterName 
        {
            get;
            set;
        }
        public string FilterExtension
        {
            get;
            set;
        }

    }
}
