/*
 * Variant of the archive scanner that always fills each cell's width with the page and centers it
 * vertically. A page taller than its cell is top-aligned and runs on below the cell.
 */
using System.Drawing;

namespace MediaIndex
{
    public class BookPart : BookFit
    {
        public override string Name
        {
            get
            {
                return "book/part";
            }
        }

        protected override Rectangle CalcRect(Bitmap image, int width, int height, int col, int row, int index)
        {
            Rectangle rect = new Rectangle();

            rect.Width = width;
            rect.Height = (int)(image.Height * ((double)width / image.Width));
            rect.X = 0;
            rect.Y = height / 2 - rect.Height / 2;
            // Example: a 200x150 cell and a 1000x1500 page give height 300 and Y -75, clamped to
            // 0. The overflow is then covered by the next row's draw or clipped at the canvas
            // edge.
            if (rect.Y < 0)
                rect.Y = 0;

            rect.X += width * (index % col);
            rect.Y += height * (index / col);

            return rect;
        }
        
    }
}
