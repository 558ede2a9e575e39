/*
 * Plain entity classes with Guid ids and mostly nullable strings. The four map classes link a poem
 * id to an album, tag, annotation or picture id, while NumberedAnnotation holds its own PoemId
 * together with an order number.
 */
namespace Pelridex.PoemsApp.Data
{
    public class Tag
    {
        public Guid Id { get; set; }

        public string? Name { get; set; }
    }

    public class Album
    {
        public Guid Id { get; set; }

        public string? Title { get; set; }

        public string? PublishedUrl { get; set; }
    }

    public class Picture
    {
        public Guid Id { get; set; }

        public string? Name { get; set; }

        public string? Description { get; set; }

        /// <summary>
        /// PackAllImages names zip entries after the part of this value that follows the last
        /// slash.
        /// </summary>
        public string? ContentType { get; set; }

        /// <summary>
        /// PackAllImages writes a null Content as an empty zip entry.
        /// </summary>
        public byte[]? Content { get; set; }
    }

    public class Annotation
    {
        public Guid Id { get; set; }

        public string? Name { get; set; }

        public string? Url { get; set; }
    }

    public class NumberedAnnotation
    {
        public Guid Id { get; set; }

        public Guid PoemId { get; set; }

        public int OrderNumber { get; set; }

        public string? Url { get; set; }
    }

    public class MetaData
    {
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string Key { get; set; } = string.Empty;

        public string? Value { get; set; }
    }

    public class PoemAlbumMap
    {
        public Guid PoemId { get; set; }

        public Guid AlbumId { get; set; }
    }

    public class PoemTagMap
    {
        public Guid PoemId { get; set; }

        public Guid TagId { get; set; }
    }

    public class PoemAnnotationMap
    {
        public Guid PoemId { get; set; }

        public Guid AnnotationId { get; set; }
    }

    public class PoemPictureMap
    {
        /// <summary>
        /// This is the only constructor, so both ids must be given whenever a map is created.
        /// </summary>
        public PoemPictureMap(Guid poemId, Guid pictureId)
        {
            PoemId = poemId;
            PictureId = pictureId;
        }

        public Guid PoemId { get; set; }

        public Guid PictureId { get; set; }
    }
}
