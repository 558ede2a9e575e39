using System;
using Pelridex.PoemsApp;
using Pelridex.PoemsApp.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Pelridex.PoemsApp.EF
{
	public class PoemsContext : DbContext
	{
		public PoemsContext(DbContextOptions<PoemsContext> options)
				: base(options)
		{
		}

		public DbSet<Poem> Poems { get; set; }
		public DbSet<Tag> Tags { get; set; }
		public DbSet<Album> Albums { get; set; }
		public DbSet<Picture> Pictures { get; set; }
		public DbSet<Annotation> Annotations { get; set; }
		public DbSet<NumberedAnnotation> NumberedAnnotations { get; set; }

		public DbSet<PoemAlbumMap> AlbumMaps { get; set; }
		public DbSet<PoemTagMap> TagMaps { get; set; }
		public DbSet<PoemAnnotationMap> AnnotationMaps { get; set; }
		public DbSet<PoemPictureMap> PictureMaps { get; set; }

		public DbSet<MetaData> KeyValues { get; set; }

		/// <summary>
		/// Every Guid, as a property and as a raw SQL parameter, is written in the one text form of GuidToStringConverter,
		/// so map columns, keys and raw SQL compare equal in SQLite.
		/// </summary>
		protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
		{
			configurationBuilder.Properties<Guid>().HaveConversion<GuidToStringConverter>();
			configurationBuilder.DefaultTypeMapping<Guid>().HasConversion<GuidToStringConverter>();
		}

		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			base.OnModelCreating(modelBuilder);

			// On write, a Local or Unspecified DateTime is converted from local time to UTC. On
			// read, the value is only marked as UTC, since the database does not keep the kind.
			ValueConverter<DateTime, DateTime> utcConverter = new ValueConverter<DateTime, DateTime>(
			v => v.ToUniversalTime(),//For write to DB
			v => DateTime.SpecifyKind(v, DateTimeKind.Utc));//For read from DB

			ValueConverter<Nullable<DateTime>, Nullable<DateTime>> nullableUtcConverter = new ValueConverter<Nullable<DateTime>, Nullable<DateTime>>(
			v => v == null ? v : v.Value.ToUniversalTime(),//For write to DB
			v => v == null ? v : DateTime.SpecifyKind(v.Value, DateTimeKind.Utc));//For read from DB

			// These entity types come from the DbSet properties, which EF Core has discovered
			// before this method runs. That lets the loop set converters before the configurations
			// below are applied.
			foreach (var entityType in modelBuilder.Model.GetEntityTypes())
			{
				// Keyless types are skipped, so their DateTime values are read with whatever kind
				// the provider returns.
				if (!entityType.IsKeyless) //not query model
				{
					foreach (var property in entityType.GetProperties())
					{
						//for each property of datetime or datetime-nullable type in our entities, explicitly specify the value converter to be executed
						//when reading from or writing to the database:
						if (property.ClrType == typeof(DateTime))
							property.SetValueConverter(utcConverter);
						else if (property.ClrType == typeof(Nullable<DateTime>))
							property.SetValueConverter(nullableUtcConverter);
					}
				}
			}

			modelBuilder.ApplyConfiguration(new PoemETC());
			modelBuilder.ApplyConfiguration(new PictureETC());
			modelBuilder.ApplyConfiguration(new TagETC());
			modelBuilder.ApplyConfiguration(new AlbumETC());
			modelBuilder.ApplyConfiguration(new AnnotationETC());
			modelBuilder.ApplyConfiguration(new NumberedAnnotationETC());



			modelBuilder.ApplyConfiguration(new PoemAlbumMapETC());
			modelBuilder.ApplyConfiguration(new PoemTagMapETC());
			modelBuilder.ApplyConfiguration(new PoemAnnotationMapETC());
			modelBuilder.ApplyConfiguration(new PoemPictureMapETC());


			modelBuilder.ApplyConfiguration(new MetaDataETC());
		}


	}

}
