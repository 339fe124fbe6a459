/*
 * Presents another bar image with every intensity flipped to 255 minus its value, reading all
 * pixels from the source. Width and height are copied once at construction, points outside them
 * read as 255, and Lock and Unlock do nothing.
 */
namespace BarImageInversion;

sealed internal class InvertedBarImage:Obralio.Bars.BarImageable
{
    private Obralio.Bars.BarImageable source;
    private int width;
    private int height;
    internal InvertedBarImage(Obralio.Bars.BarImageable barImageable)
    {
        this.source = barImageable;
        this.width = barImageable.Width;
        this.height = barImageable.Height;
    }
    public int Height
    {
        get
        {
            int value = this.height;
            return value;
        }
    }
    public int Width
    {
        get
        {
            int value = this.width;
            return value;
        }
    }
    public int GetIntensity(int x,int y)
    {
        int intensity;
        // Outside the cached bounds the result is 255, and the source is not consulted.
        if (x < 0 || y < 0 || x >= this.width || y >= this.height)
        {
            intensity = 255;
        }
        else
        {
            intensity = 255 - this.source.GetIntensity(x,y);
        }
        
        return intensity;
    }
    public void GetRowIntensities(int row,int[] intensities)
    {
        this.source.GetRowIntensities(row, intensities);
        // The source fills the buffer first, then the first width entries are flipped in place, so
        // 30 becomes 225; the buffer needs at least width slots.
        for (int i = 0;i < this.width;i++)
        {
            intensities[i] = 255 - intensities[i];
        }
    }
    public void GetColumnIntensities(int column,int[] intensities)
    {
        this.source.GetColumnIntensities(column, intensities);
        for (int i = 0;i < this.height;i++)
        {
            intensities[i] = 255 - intensities[i];
        }
    }
    public void Lock()
    {
    }
    public void Unlock()
    {
    }
}
