/*
 * Compares a master hash list with a user hash list and returns one view record per discrepancy.
 * Both lists are first indexed by full path into dictionaries; duplicates, and user entries whose
 * hash equals the master method's Error value, are reported instead of indexed. Each master entry
 * then looks up and removes its user counterpart, producing hash-different, path-override or
 * missing records, and whatever stays in the user dictionary becomes an extra-file record. Unless
 * useExactPath is set, a master path containing '?' is matched by its inner part, either as a
 * plain user path or under any user container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TKHashTool.Core.FileFormats;
using Utilities;
using Utilities.Extension;

namespace TKHashTool.Core
{
    public class HashObjectComparer
    {
        public static List<HashObjectComparerView> GetIssues(HashObject hoMaster, HashObject hoUser, bool useExactPath)
        {
            var result = new List<HashObjectComparerView>();
            var dictUser = new Dictionary<string, byte[]>();

            var dictMasterExact = new Dictionary<string, byte[]>();

            // Distinct outer paths of user entries that sit inside a container; the loop further
            // down prefixes each one to the inner path to build "container?inner" candidate keys.
            var userContainers = (from p in hoUser.Hashes where !string.IsNullOrEmpty(p.Item1.RelativePath) select p.Item1.FilePath).Distinct().ToList();

            for (int i = 0; i < hoMaster.Hashes.Count; i++)
            {
                var currentFullPath = hoMaster.Hashes[i].Item1.GetFullPath();
                // The first occurrence of a path is indexed; each later one is only reported as a
                // duplicate with its master hash and is never compared.
                if (dictMasterExact.ContainsKey(currentFullPath))
                {
                    result.Add(new HashObjectComparerView(HashObjectValidationTypes.HoDuplicateFile, hoMaster.Hashes[i].Item1.GetFullPath(), null, hoMaster.Hashes[i].Item2, null));
                }
                else
                {
                    dictMasterExact.Add(currentFullPath, hoMaster.Hashes[i].Item2);
                }
            }

            for (int i = 0; i < hoUser.Hashes.Count; i++)
            {
                // An entry hashed to the Error value is reported as a generic error and kept out
                // of dictUser, so it is neither matched nor reported as extra.
                if (Methods.ByteArrayCompare(hoUser.Hashes[i].Item2, hoMaster.HashMethod.Error))
                {
                    result.Add(new HashObjectComparerView(HashObjectValidationTypes.HoGenericError, null, hoUser.Hashes[i].Item1.GetFullPath(), null, hoMaster.HashMethod.Error));
                }
                else
                {
                    var currentFullPath = hoUser.Hashes[i].Item1.GetFullPath();
                    if (dictUser.ContainsKey(currentFullPath))
                    {
                        result.Add(new HashObjectComparerView(HashObjectValidationTypes.HoDuplicateFile, null, hoUser.Hashes[i].Item1.GetFullPath(), null, hoUser.Hashes[i].Item2));
                    }
                    else
                    {
                        dictUser.Add(currentFullPath, hoUser.Hashes[i].Item2);
                    }
                }
            }

            List<string> masterChecked = new List<string>();
            string pathSpecific = null;
            string pathFull = null;
            string userContainer = null;
            bool error;
            foreach (var dictMasterItem in dictMasterExact)
            {
                // Stays true until at least one user entry matches the current master entry.
                error = true;
                if (!useExactPath && dictMasterItem.Key.Contains("?"))
                {
                    // Takes the text after the first '?', e.g. "a.zip?dir/b.txt" gives
                    // "dir/b.txt".
                    pathSpecific = dictMasterItem.Key.Split('?')[1];
                    // A user file stored directly under the inner path counts as a match; equal
                    // hashes are accepted silently, different ones become a path override.
                    if (dictUser.ContainsKey(pathSpecific))
                    {
                        if (!Methods.ByteArrayCompare(dictMasterItem.Value, dictUser[pathSpecific]))
                        {
                            result.Add(new HashObjectComparerView(HashObjectValidationTypes.HoPathOverride, "Master : " + dictMasterItem.Key + "; User : " + pathSpecific,
                            dictMasterItem.Key + ">" + pathSpecific, dictMasterItem.Value, dictUser[pathSpecific]));
                        }


                        error = false;
                        // Removing the matched entry keeps it out of the extra-file records at the
                        // end.
                        dictUser.Remove(pathSpecific);
                        masterChecked.Add(dictMasterItem.Key);

                    }
                    // Every user archive holding the same inner path matches. One master entry can
                    // consume several user entries, and can also be added to masterChecked
                    // more than once.
                    for (int i = 0; i < userContainers.Count; i++)
                    {
                        userContainer = userContainers[i];
                        pathFull = userContainer + "?" + pathSpecific;
                        if (dictUser.ContainsKey(pathFull))
                        {
                            if (!Methods.ByteArrayCompare(dictMasterItem.Value, dictUser[pathFull])) //if different hash
                            {
                                // Master "a.zip?b.txt" against user "a.zip?b.txt" is a plain hash
                                // difference; against user "c.zip?b.txt" it becomes the override
                                // "a.zip?b.txt>c.zip?b.txt".
                                if (pathFull == dictMasterItem.Key) //if the planned matches, mark process as well
                                {
                                    result.Add(new HashObjectComparerView(HashObjectValidationTypes.HoHashDifferent,
                                          dictMasterItem.Key, dictMasterItem.Key, dictMasterItem.Value, dictUser[dictMasterItem.Key]));
                                }
                                else
                                {
                                    result.Add(new HashObjectComparerView(HashObjectValidationTypes.HoPathOverride, "Master : " + dictMasterItem.Key + "; User : " + pathFull,
                                        dictMasterItem.Key + ">" + pathFull, dictMasterItem.Value, dictUser[pathFull]));
                                }
                            }

                            error = false;
                            dictUser.Remove(pathFull);
                            masterChecked.Add(dictMasterItem.Key);
                        }
                    }

                    // Missing only when neither the plain inner path nor any container candidate
                    // was found.
                    if (error)
                    {
                        result.Add(new HashObjectComparerView(HashObjectValidationTypes.HoMissingFile, dictMasterItem.Key, null, dictMasterItem.Value, null));
                    }
                }
                else
                {
                    // In exact mode, or for paths without '?', only an identical full path
                    // matches.
                    if (dictUser.ContainsKey(dictMasterItem.Key))
                    {
                        if (!Methods.ByteArrayCompare(dictMasterItem.Value, dictUser[dictMasterItem.Key]))
                        {
                            result.Add(new HashObjectComparerView(HashObjectValidationTypes.HoHashDifferent,
                            dictMasterItem.Key, dictMasterItem.Key, dictMasterItem.Value, dictUser[dictMasterItem.Key]));
                        }

                        dictUser.Remove(dictMasterItem.Key);
                        masterChecked.Add(dictMasterItem.Key);
                    }
                    else
                    {
                        result.Add(new HashObjectComparerView(HashObjectValidationTypes.HoMissingFile, dictMasterItem.Key, null, dictMasterItem.Value, null));
                    }
                }
            }

            // Any user entry still keyed by a matched master path is dropped before the remainder
            // is reported.
            for (int i = 0; i < masterChecked.Count; i++)
            {
                dictUser.Remove(masterChecked[i]);
            }

            // Every user entry left here had no master counterpart.
            result.AddRange(from extra in dictUser select new HashObjectComparerView(HashObjectValidationTypes.HoExtraFile, null, extra.Key, null, extra.Value));

            return result;
        }
    }
}
