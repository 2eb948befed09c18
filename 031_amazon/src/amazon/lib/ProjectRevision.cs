/*
 * Describes one project revision: its number (-1 until set), date, author, description and version
 * data.
 */
using System;

namespace amazon.lib
{
  public class ProjectRevision
  {
    public int number = -1;
    public DateTime date;
    public Author author = new Author();
    public string description;
    public RevisionDesc4 desc4;
    public string projectVersion;
  }
}
