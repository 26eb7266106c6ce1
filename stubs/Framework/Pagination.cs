// Stand-in for the maker's models library, which can't be had here.
namespace GALREVAN.Framework.Models
{
    public class Pagination<T>
    {
        public IEnumerable<T> Content { get; set; } = [];
    }
}
