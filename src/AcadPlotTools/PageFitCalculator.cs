/*
 * Scales content to the largest rectangle that fits inside a target area while keeping the
 * content's aspect ratio, then centres it, returning offsets and size as a FitRectangle; zero or
 * negative sizes throw.
 */
using System;

namespace AcadPlotTools{
  internal static class PageFitCalculator{
    public static FitRectangle ComputeFitRectangle(double targetWidth,double targetHeight,double contentWidth,double contentHeight){
      if(targetWidth<=0||targetHeight<=0)throw new ArgumentOutOfRangeException(Resources.LazyStrings.TW(),Resources.LazyStrings.Tw());
      if(contentWidth<=0||contentHeight<=0)throw new ArgumentOutOfRangeException(Resources.LazyStrings.Th(),Resources.LazyStrings.TX());

      //**计算比例并等比例缩放
      double contentAspect=contentWidth/contentHeight;
      double targetAspect=targetWidth/targetHeight;
      double scaledW,scaledH;
      // With a 200x100 target (aspect 2) and 50x50 content (aspect 1), the height fills, giving
      // 100x100 at X=50, Y=0.
      if(targetAspect>contentAspect){scaledH=targetHeight;scaledW=scaledH*contentAspect;}
      else{scaledW=targetWidth;scaledH=scaledW/contentAspect;}
      
      FitRectangle result=new FitRectangle();
      result.X=(targetWidth-scaledW)*0.5;
      result.Y=(targetHeight-scaledH)*0.5;
      result.Width=scaledW;result.Height=scaledH;
      return result;
    }
  }
}
