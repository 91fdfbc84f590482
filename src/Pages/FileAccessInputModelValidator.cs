/*
 * Validates each file-access path: it must be non-empty, rooted, parseable as a path and an
 * existing directory. The rooting and existence checks go through the injected IFileSystem, while
 * the parse check calls System.IO.Path directly.
 */
using FluentValidation;
using System;
using System.IO;
using System.IO.Abstractions;
using FluentValidation.Validators;

namespace Taxation.Gateway.Agent.Pages
{
    public class FileAccessInputModelValidator : AbstractValidator<FileAccessInputModel>
    {
        private readonly IFileSystem fileSystem;

        public FileAccessInputModelValidator(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;

            // A path such as "data\in" fails BeRooted, while "C:\data\in" passes it and must then
            // exist as a directory, not a file.
            RuleForEach(x => x.Paths)
                .NotEmpty()
                    .WithMessage("Cannot be empty")
                .Must(BeRooted)
                    .WithMessage("Relative paths are not allowed")
                .Must(BeValidPath)
                    .WithMessage("Invalid path")
                .Must(Exist)
                    .WithMessage("Does not exist");
        }

        private bool BeRooted(string path)
        {
            return fileSystem.Path.IsPathRooted(path);
        }

        private bool Exist(string path)
        {
            return fileSystem.Directory.Exists(path);
        }

        private bool BeValidPath(FileAccessInputModel model, string path, PropertyValidatorContext context)
        {
            try
            {
                // The resolved path is discarded; only whether GetFullPath throws decides the
                // result.
                Path.GetFullPath(path);
                return true;
            }
            catch (ArgumentException) { }           // Path contains invalid chars
            catch (System.Security.SecurityException) { }  // Caller doesn't have permissions
            catch (NotSupportedException) { }       // : is not where it's supposed to be
            catch (PathTooLongException) { }        // 256 char+ in Win32 mode
            catch (Exception) { }

            // Every caught exception type ends here, so any failure to resolve the path means
            // invalid.
            return false;
        }
    }
}
