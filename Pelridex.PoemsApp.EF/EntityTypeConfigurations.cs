/*
 * Maps each poem-app entity to its table for EF Core, setting keys, text lengths, unique indexes,
 * collation and column types; PoemsContext applies every class here in OnModelCreating. Each
 * entity with an Id has it generated on add and stored as text through GuidToStringConverter. The
 * four map types link a poem to an album, tag, annotation or picture through a composite key, plus
 * an index on the second column.
 */
using Pelridex.PoemsApp;
using Pelridex.PoemsApp.Data;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore;

namespace Pelridex.PoemsApp.EF
{
	class PoemETC : IEntityTypeConfiguration<Poem>
	{
		public void Configure(EntityTypeBuilder<Poem> builder)
		{
			builder.HasKey(d => new { d.Id });
			// The converter stores the Guid as its string form, matching the convention
			// PoemsContext sets for every Guid, so Id, map columns and raw SQL parameters compare
			// as equal text.
			builder.Property(t => t.Id).ValueGeneratedOnAdd().HasConversion(new GuidToStringConverter());	// Make it possible for SQLite.
			// In SQLite, NOCASE folds ASCII letters only, so Title comparisons and ordering ignore
			// case for A to Z but not for other letters.
			builder.Property(t => t.Title).UseCollation("NOCASE").HasMaxLength(128);
			builder.Property(t => t.BodyPlain).UseCollation("NOCASE");
			builder.Property(t => t.PublishedUrl).HasMaxLength(256);
			builder.Property(t => t.RyhmesCsv).HasMaxLength(36);
			// Not mapped: EF neither stores nor loads NumberedAnnotationBriefs, so it keeps
			// whatever the Poem object holds.
			builder.Ignore(d => d.NumberedAnnotationBriefs);

			//configure table
			builder.ToTable("Poems");
		}
	}

	class TagETC : IEntityTypeConfiguration<Tag>
	{
		public void Configure(EntityTypeBuilder<Tag> builder)
		{
			builder.HasKey(d => new { d.Id });
			builder.Property(t => t.Id).ValueGeneratedOnAdd().HasConversion(new GuidToStringConverter());
			builder.Property(t => t.Name).HasMaxLength(128);
			// A second tag with the same Name makes SaveChanges throw a DbUpdateException, which
			// ToErrorsText can format.
			builder.HasIndex(d => d.Name).IsUnique();

			//configure table
			builder.ToTable("Tags");
		}
	}

	class PictureETC : IEntityTypeConfiguration<Picture>
	{
		public void Configure(EntityTypeBuilder<Picture> builder)
		{
			builder.HasKey(d => new { d.Id });
			builder.Property(t => t.Id).ValueGeneratedOnAdd().HasConversion(new GuidToStringConverter());
			builder.Property(t => t.ContentType).HasMaxLength(32);
			builder.Property(t => t.Name).HasMaxLength(128);
			builder.Property(t => t.Description).HasMaxLength(512);
			// The column type name is passed to the provider as written.
			builder.Property(t => t.Content).HasColumnType("MediumBlob");

			//configure table
			builder.ToTable("Pictures");
		}
	}

	class AlbumETC : IEntityTypeConfiguration<Album>
	{
		public void Configure(EntityTypeBuilder<Album> builder)
		{
			builder.HasKey(d => new { d.Id });
			builder.Property(t => t.Id).ValueGeneratedOnAdd().HasConversion(new GuidToStringConverter());
			builder.Property(t => t.Title).HasMaxLength(128);
			builder.HasIndex(d => d.Title).IsUnique();
			builder.Property(t => t.PublishedUrl).HasMaxLength(256);

			//configure table
			builder.ToTable("Albums");
		}
	}

	class AnnotationETC : IEntityTypeConfiguration<Annotation>
	{
		public void Configure(EntityTypeBuilder<Annotation> builder)
		{
			builder.HasKey(d => new { d.Id });
			builder.Property(t => t.Id).ValueGeneratedOnAdd().HasConversion(new GuidToStringConverter());
			builder.Property(t => t.Name).HasMaxLength(128);
			builder.HasIndex(d => d.Name).IsUnique();
			builder.Property(t => t.Url).HasMaxLength(256);


			//configure table
			builder.ToTable("Annotations");
		}
	}

	class PoemAlbumMapETC : IEntityTypeConfiguration<PoemAlbumMap>
	{
		public void Configure(EntityTypeBuilder<PoemAlbumMap> builder)
		{
			// The composite key lets each poem and album pair exist once; since the key leads with
			// PoemId, the extra AlbumId index serves lookups from the album side.
			builder.HasKey(d => new { d.PoemId, d.AlbumId });
			builder.HasIndex(d => d.AlbumId);

			//configure table
			builder.ToTable("PoemAlbumMap");
		}
	}

	class PoemTagMapETC : IEntityTypeConfiguration<PoemTagMap>
	{
		public void Configure(EntityTypeBuilder<PoemTagMap> builder)
		{
			builder.HasKey(d => new { d.PoemId, d.TagId });
			builder.HasIndex(d => d.TagId);
			//configure table
			builder.ToTable("PoemTagMap");
		}
	}

	class PoemAnnotationMapETC : IEntityTypeConfiguration<PoemAnnotationMap>
	{
		public void Configure(EntityTypeBuilder<PoemAnnotationMap> builder)
		{
			builder.HasKey(d => new { d.PoemId, d.AnnotationId });
			builder.HasIndex(d => d.AnnotationId);
			//configure table
			builder.ToTable("PoemAnnotationMap");
		}
	}

	class PoemPictureMapETC : IEntityTypeConfiguration<PoemPictureMap>
	{
		public void Configure(EntityTypeBuilder<PoemPictureMap> builder)
		{
			builder.HasKey(d => new { d.PoemId, d.PictureId });
			builder.HasIndex(d => d.PictureId);
			//configure table
			builder.ToTable("PoemPictureMap");
		}
	}

	class NumberedAnnotationETC : IEntityTypeConfiguration<NumberedAnnotation>
	{
		public void Configure(EntityTypeBuilder<NumberedAnnotation> builder)
		{
			builder.HasKey(d => new { d.Id });
			builder.Property(t => t.Id).ValueGeneratedOnAdd().HasConversion(new GuidToStringConverter());
			// Required makes PoemId and OrderNumber non-null columns.
			builder.Property(t => t.PoemId).IsRequired();
			builder.Property(d => d.OrderNumber).IsRequired();
			builder.Property(t => t.Url).HasMaxLength(256);

			//configure table
			builder.ToTable("NumberedAnnotations");
		}
	}

	class MetaDataETC : IEntityTypeConfiguration<MetaData>
	{
		public void Configure(EntityTypeBuilder<MetaData> builder)
		{
			// Keyed by the string Key itself, so each key is stored at most once in KeyValues.
			builder.HasKey(d => d.Key);
			builder.Property(t => t.Key).HasMaxLength(64);
			builder.Property(t => t.Value).HasMaxLength(4096);

			//configure table
			builder.ToTable("KeyValues");
		}
	}

}
