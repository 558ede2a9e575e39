namespace Pelridex.PoemsApp.Data
{
    public enum BodyType
    {
        PlainText,
        Html,
    }

    public class Poem
    {
        /// <summary>
        /// EF Core binds the id column to this constructor, and the projections of the data layer call it.
        /// </summary>
        public Poem(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; set; }

        public string? Title { get; set; }

        public string? Body { get; set; }

        public string? BodyPlain { get; set; }

        public BodyType BodyType { get; set; }

        public DateTime Modified { get; set; }

        public string? PublishedUrl { get; set; }

        public string? RyhmesCsv { get; set; }

        /// <summary>
        /// Not mapped to the database.
        /// </summary>
        public string[]? NumberedAnnotationBriefs { get; set; }
    }
}
