/*
 * Attaches OCR results read from an ORF file to a WorkflowDocument's media, and later returns
 * cloned copies labelled with the original source names. Load pairs sourceFiles[i] with
 * document.Media[i] and matches each result to one index. It attaches results only after all of
 * them pass validation. Snapshot reverses the file-name rewrite, using the source list that Load
 * stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common;

public static class InventoryOrf
{
    public static void Load(WorkflowDocument document,string path,IReadOnlyList<string> sourceFiles)
    {
        var results = Crypto.DeserializeOcrResults(path) ?? throw new InvalidDataException("The ORF has no result collection.");
        if(document.Media.Count!=sourceFiles.Count||sourceFiles.Count==0)throw new InvalidDataException("ORF media do not match the imported document.");
        // ToArray runs the matching for every result first, so one invalid result throws before
        // the document is changed.
        var assigned=results.Select(result=>
        {
            // With a single source every result goes to index 0. Otherwise the full path must
            // match case-insensitively, and Single throws if two source entries share that path.
            int index=sourceFiles.Count==1?0:Enumerable.Range(0,sourceFiles.Count).Where(i=>string.Equals(sourceFiles[i],result.MediaFileName,StringComparison.OrdinalIgnoreCase)).DefaultIfEmpty(-1).Single();
            // The fallback compares file names alone, so "C:\in\a.tif" matches "D:\x\A.TIF"; zero
            // or several matches raise an error.
            if(index<0){int[] matches=Enumerable.Range(0,sourceFiles.Count).Where(i=>string.Equals(Path.GetFileName(sourceFiles[i]),Path.GetFileName(result.MediaFileName),StringComparison.OrdinalIgnoreCase)).ToArray();if(matches.Length!=1)throw new InvalidDataException("The ORF contains an ambiguous medium reference.");index=matches[0];}
            if(result.Pages==null||result.Pages.Any(p=>p.PageIndex<0))throw new InvalidDataException("Invalid ORF page collection.");
            return (result,index);
        }).ToArray();
        // Results are appended to any existing list and renamed to the media's own file name.
        foreach(var item in assigned){var result=item.result;int index=item.index;result.MediaFileName=document.Media[index].FileName;(document.Media[index].OcrResults??=new List<OcrResult>()).Add(result);}
        document.InventoryOrfFileName=path;document.InventoryOrfMediaSources=sourceFiles.ToList();
    }
    public static List<OcrResult> Snapshot(WorkflowDocument document)
    {
        var snapshot=new List<OcrResult>();
        for(int index=0;index<document.Media.Count;index++)foreach(OcrResult result in document.Media[index].OcrResults??new List<OcrResult>())
        {
            // Falls back to the media's file name when the stored source list has no entry at this
            // index.
            OcrResult copy=ObjectCopier.Clone(result);copy.MediaFileName=document.InventoryOrfMediaSources.ElementAtOrDefault(index)??document.Media[index].FileName;snapshot.Add(copy);
        }
        return snapshot;
    }
}
