/*
 * Holds an author's full name and numeric id as public fields.
 */
namespace amazon.lib
{
  public class Author
  {
    public string fullName;
    public int id;
  }
}
