/*
 * Base class for serializers that write state-definition content to disk. All subclasses share one
 * static FileDeleter. Every path written through SerializeList, or resolved through the path
 * helpers with deletion on, is marked as kept, so a later DeleteUnprotectedFiles sweep removes
 * only the stale files in those folders. SerializeList serializes into memory first, writes only
 * when the bytes differ if asked to, and reports whether it wrote.
 */
using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.StateDefinition;
using CyviVia.ManagementSuite.Database;
using System.IO;
using CyviVia.ManagementSuite.PatchBiz.XML;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    public class DefinitionSerializer
    {
        /// <summary>
        /// Static, so every subclass and instance shares the same keep list. A Reset called by one
        /// serializer clears the marks set by another.
        /// </summary>
        internal static FileDeleter fileDeleter = new FileDeleter();

        /// <summary>
        /// An empty IList deletes any existing file and returns false without protecting the path.
        /// Objects that are not lists skip this check and are always serialized.
        /// </summary>
        protected bool SerializeList(string path, object entries, bool onlyIfChanged)
        {
            if (entries is System.Collections.IList)
            {
                System.Collections.IList list = entries as System.Collections.IList;
                if (list.Count == 0)
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    return false;
                }
            }

            // The path is protected before the comparison, so an unchanged file that is not
            // rewritten still survives the sweep.
            fileDeleter.Protect(path);

            byte[] memoryContent = GlobalBiz.SerializeObjectToMemory(entries);

            bool writtenIgnoreDupe = false;

            // With onlyIfChanged false the file is always written. The return value is true only
            // when bytes were written.
            if (!onlyIfChanged || (CompareFileContentsToMemory(path, memoryContent) != 0))
            {
                string directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                Progress.Normal("{0}", Path.GetFileName(path));

                //write the contents of the byte buffer to disk
                using (var fileStream = File.OpenWrite(path))
                {
                    fileStream.Write(memoryContent, 0, memoryContent.Length);
                    // File.OpenWrite does not truncate. If the old file was 3000 bytes and the new
                    // content is 2000, the last 1000 old bytes would stay without this.
                    fileStream.SetLength(memoryContent.Length);
                    writtenIgnoreDupe = true;
                }
            }
            return writtenIgnoreDupe;
        }

        /// <summary>
        /// Returns 0 when the file matches byte for byte, and -1 when it is missing or differs.
        /// Lengths are checked first, then 1024-byte chunks are compared at offset i. A 2500-byte
        /// file is read at offsets 0, 1024 and 2048, and the last read returns 452 bytes.
        /// </summary>
        private int CompareFileContentsToMemory(string path, byte[] memory)
        {
            if (!File.Exists(path))
                return -1;

            using (FileStream diskFile = File.OpenRead(path))
            {
                if (diskFile.Length != memory.Length)
                {
                    return -1;
                }

                byte[] buff = new byte[1024];

                for (int i = 0; i < memory.Length; i += 1024)
                {
                    int justRead = diskFile.Read(buff, 0, 1024);

                    for (int j = 0; j < justRead; j++)
                    {
                        if (buff[j] != memory[i + j])
                        {
                            return -1;
                        }
                    }
                }
            }
            return 0;
        }        

        protected string GetProductPath(string rootDirectory, SDProduct product)
        {
            return GetProductPath(rootDirectory, product, true);
        }

        /// <summary>
        /// When deleteUntouchedFiles is false the path is not protected, so the sweep removes that
        /// file if its folder is browsed and nothing else protects it.
        /// </summary>
        protected string GetProductPath(string rootDirectory, SDProduct product, bool deleteUntouchedFiles)
        {
            string path = Path.Combine(rootDirectory, product.RelativePath);

            if (deleteUntouchedFiles)
                fileDeleter.Protect(path);

            return path;
        }

        protected string GetDefinitionPath(string rootDirectory, SDBase def)
        {
            return GetDefinitionPath(rootDirectory, def, true);
        }

        protected string GetDefinitionPath(string rootDirectory, SDBase def, bool deleteUntouchedFiles)
        {
            string path = Path.Combine(rootDirectory, def.RelativePath);

            if (deleteUntouchedFiles)
                fileDeleter.Protect(path);

            return path;
        }
    }


}
