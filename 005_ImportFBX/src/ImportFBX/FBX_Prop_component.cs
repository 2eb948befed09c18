/*
 * Property component for an FBX node: it passes the name, plus category and family names only when
 * they are not empty, to AddProperty and then computes the guid. The string constructor passes
 * only a name.
 */
using FbxWrapper;
using vim.Vimexp2;
using vimexp;

namespace ImportFBX
{
    public class FBX_Prop_component : vProp_Component
    {
        public FBX_Prop_component(string name)
        {
            AddProperty("Name", name);
            CalculateGuid();
        }

        public FBX_Prop_component(SceneNode node)
        {
            AddProperty("Name", node.Name);

            if (!string.IsNullOrEmpty(node.CategoryName))
                 AddProperty("Category name", node.CategoryName);

            if (!string.IsNullOrEmpty(node.FamilyName))
                 AddProperty("Family Name", node.FamilyName);

            CalculateGuid();
        }

        void AddProperty(string s_name, string s_value, string s_group = null)
        {
        }


    }
}
