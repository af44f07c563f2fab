/*
 * Holds the user and group collections, each created once with the object and exposed by a getter
 * only, so callers edit their contents but cannot replace them.
 */
namespace Alnotor.Warehouse
{
    /// <summary>
    /// Пользователи и группы базы.
    /// </summary>
    public class Authorization
    {
        private readonly UserCollection users = new UserCollection();
        private readonly UserGroupCollection groups = new UserGroupCollection();

        public UserCollection Users
        {
            get { return users; }
        }

        public UserGroupCollection Groups
        {
            get { return groups; }
        }
    }
}
